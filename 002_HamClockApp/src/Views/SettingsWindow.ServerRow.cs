/*
 * Builds in code the template for one server entry in the settings list: a grid row with an on/off
 * box, an address box, a login box and a remove button, each bound to the row's data item, with
 * removal handed to a command on the enclosing list's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using HamClock.Core.Infrastructure;
using HamClock.App.ViewModels;

namespace HamClock.App.Views;

public partial class SettingsWindow : Window
{
    // One server row: on/off, host:port, login and a remove button.
    public static readonly IDataTemplate ServerRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildServerRow());

    private static Control BuildServerRow()
    {
        // Columns: the checkbox at its own width, the address stretching over the free space, the
        // login box at a fixed 160, and the button at its own width.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,160,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var enabled = new CheckBox();
        // The template accepts any object, so these paths are looked up by name on whatever item
        // the row shows.
        enabled.Bind(CheckBox.IsCheckedProperty, new Binding("Enabled"));
        row.Children.Add(enabled);

        var address = new TextBox { PlaceholderText = "host:port" };
        Grid.SetColumn(address, 1);
        address.Bind(TextBox.TextProperty, new Binding("Address"));
        row.Children.Add(address);

        var login = new TextBox
        {
            Margin = new Thickness(6, 0, 6, 0),
            PlaceholderText = Lang.getText("SettingsWindow", "LoginHint", "login (empty = callsign)")
        };
        Grid.SetColumn(login, 2);
        login.Bind(TextBox.TextProperty, new Binding("Login"));
        row.Children.Add(login);

        var remove = new Button
        {
            Content = Lang.getText("SettingsWindow", "Remove", "Remove")
        };
        Grid.SetColumn(remove, 3);
        remove.Classes.Add("act");
        // The command lives on the SettingsViewModel of the surrounding list.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveNodeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty binding passes the row's own data item as the parameter, so the command knows
        // which server to remove.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(remove);

        return row;
    }
}
