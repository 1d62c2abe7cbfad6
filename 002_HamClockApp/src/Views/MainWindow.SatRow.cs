using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace HamClock.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one satellite list row whose text and colour come from bindings on the row's data
    /// context: name and modes on the left, state and detail on the right.
    /// </summary>
    private static Control BuildSatRow()
    {
        // The left column holds 110 units, so long names and details are cut with an ellipsis
        // rather than widening the row.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*") };

        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("Name")
        });
        left.Children.Add(new TextBlock
        {
            Classes = { "faint" },
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("Modes"),
            [!Visual.IsVisibleProperty] = new Binding("HasModes")
        });
        grid.Children.Add(left);

        var right = new StackPanel();
        Grid.SetColumn(right, 1);
        right.Children.Add(new TextBlock
        {
            FontSize = 11.5,
            [!TextBlock.ForegroundProperty] = new Binding("StateBrush"),
            [!TextBlock.TextProperty] = new Binding("State")
        });
        right.Children.Add(new TextBlock
        {
            Classes = { "faint" },
            [!TextBlock.TextProperty] = new Binding("Detail")
        });
        grid.Children.Add(right);

        return grid;
    }
}
