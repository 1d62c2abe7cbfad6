/*
 * Avalonia window that disposes its satellite view model when it closes.
 */
using Avalonia.Controls;
using HamClock.App.ViewModels;

namespace HamClock.App.Views;

public partial class SatelliteWindow : Window
{
    public SatelliteWindow()
    {
        InitializeComponent();
        // Disposal is skipped when DataContext is null or not a SatelliteViewModel.
        Closed += (_, _) => (DataContext as SatelliteViewModel)?.Dispose();
    }
}
