/*
 * Dialog whose OK button asks the SettingsViewModel to save, closing with true only on success;
 * Cancel closes with false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using HamClock.App.ViewModels;

namespace HamClock.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // If saving fails or the DataContext is not a SettingsViewModel, the window stays open.
        if (DataContext is SettingsViewModel vm && vm.Save())
        {
            Close(true);
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
