using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

using HamClock.App.Views.Dock;
using HamClock.App.ViewModels;

namespace HamClock.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one radio entry of the layout menu, adds it to PanelsMenu and returns it; entries
    /// sharing GroupName "layout" act as one choice.
    /// </summary>
    private Avalonia.Controls.MenuItem RadioItem(string text, string value)
    {
        var item = new Avalonia.Controls.MenuItem
        {
            Header = text, ToggleType = Avalonia.Controls.MenuItemToggleType.Radio, GroupName = "layout",
        };
        item.Click += (_, _) =>
        {
            // Without an attached view model the click does nothing, and neither the setting nor
            // the layout changes.
            if (Vm is not { } vm) return;
            vm.Settings.LayoutOrientation = value;
            // The setting is stored first, so the layout is applied from the new value and then
            // saved.
            ApplyLayoutSetting();
            SaveLayout();
        };
        PanelsMenu.Items.Add(item);
        return item;
    }
}
