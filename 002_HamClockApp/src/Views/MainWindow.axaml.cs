/*
 * Handles screenshots, the satellite and settings windows, list gestures, and saving and restoring
 * the main window's position and size. Screenshots render the main window, the map window and each
 * floating dock item into PNG files named from one path plus a suffix. The satellite window is
 * opened once and reused, and it receives the selection matching the view model's Norad value.
 * Settings run as a modal dialog, and confirming it either restarts the app or reapplies the
 * layout and restarts the view model.
 */
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = System.IO.Path;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using HamClock.App.Services;
using HamClock.App.Views.Dock;
using HamClock.App.ViewModels;
using HamClock.Core.Infrastructure;

namespace HamClock.App.Views;

public partial class MainWindow : Window
{
    /// <summary>Zrzut okien do PNG.</summary>
    public void SaveScreenshot(string path)
        {
            // Inserts the suffix before the extension in the same folder, e.g. "shots/hc.png" with
            // "_map" gives "shots/hc_map.png".
            string WithSuffix(string suffix) =>
                Path.Combine(Path.GetDirectoryName(path) ?? "",
                    Path.GetFileNameWithoutExtension(path) + suffix + Path.GetExtension(path));
            Snap(this, path);
            if (_mapWindow != null) Snap(_mapWindow, WithSuffix("_map"));
            // A null dock counts as empty, and ids are lowercased, so an item "Spots" gives
            // "hc_spots.png".
            foreach (var it in _dock?.Items ?? [])
                if (it.FloatWindow != null) Snap(it.FloatWindow, WithSuffix("_" + it.Id.ToLowerInvariant()));
        }
        static void Snap(Window w, string path)
        {
            try
            {
                // The bitmap matches the window's size truncated to whole units, at least 1 per
                // side, at 96 DPI. Failures are logged, not thrown, so the remaining windows are
                // still captured.
                using var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(
                    new PixelSize(System.Math.Max(1, (int)w.Bounds.Width), System.Math.Max(1, (int)w.Bounds.Height)), new Avalonia.Vector(96, 96));
                rtb.Render(w);
                rtb.Save(path, new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
                Log.Add("Zrzut okna: " + path);
            }
            catch (System.Exception ex) { Log.AddException(ex, "Zrzut okna"); }
        }

    void OnSatSelectionChanged()
    {
        if (_satWindow?.DataContext is not SatelliteViewModel svm || Vm is not { } vm) return;
        var sat = svm.Satellites.FirstOrDefault(s => s.Norad == vm.SatToShow);
        // If no satellite matches, the current selection is kept.
        if (sat != null) svm.Selected = sat;
    }

    void OnSpotTapped(object? sender, TappedEventArgs e)
    {
        // Walks up from the tapped element to its list item, so a tap on any child of a row
        // counts.
        if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>()?.DataContext is not SpotRow row) return;
        if (Vm is { TuneSpotCommand: var cmd } && cmd.CanExecute(row)) cmd.Execute(row);
    }

    void OnDecodeDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is ListBox lb && lb.SelectedItem is DecodeRow row &&
            Vm is { ReplyDecodeCommand: var cmd } && cmd.CanExecute(row)) cmd.Execute(row);
    }

    void OnSatellites(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        try
        {
            if (_satWindow != null)
            {
                // A repeat request reuses the open window, only syncing the selection and bringing
                // it forward.
                OnSatSelectionChanged();
                _satWindow.Activate();
                return;
            }
            _satWindow = new SatelliteWindow { DataContext = vm.CreateSatelliteViewModel() };
            // Clearing the field on close lets the next request build a fresh window.
            _satWindow.Closed += (_, _) => _satWindow = null;
            _satWindow.Show(this);
        }
        catch (Exception ex) { Log.AddException(ex, "Okno satelitów"); }
    }

    async void OnSettings(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        try
        {
            var svm = new SettingsViewModel(vm.Settings, vm.RigNowText, [],
                new SettingsViewModel.RalConnection(vm.ConnectDalvoBex, vm.DisconnectDalvoBex,
                    () => vm.DalvoBexConnectionText, () => vm.DalvoBexConnecting),
                vm.DalvoBex?.AppDir, refreshRal: vm.RefreshDalvoBexAsync);
            Action onTcp = () => svm.RefreshConnection();
            // Keeps the dialog's connection text current while it is open. The finally unhooks it
            // even if the dialog throws.
            vm.TcpStateChanged += onTcp;
            var dlg = new SettingsWindow { DataContext = svm };
            bool ok;
            try { ok = await dlg.ShowDialog<bool>(this); }
            finally { vm.TcpStateChanged -= onTcp; }
            if (!ok) return;
            // A language change restarts the app instead of reapplying the layout.
            if (svm.LanguageChanged) { App.Restart(); return; }
            ApplyLayoutSetting();
            await vm.RestartAsync();
        }
        catch (Exception ex) { Log.AddException(ex, "Ustawienia"); }
    }

    void PlaceOnSavedScreen(AppSettings s)
    {
        try
        {
            var x = s.WindowX; var y = s.WindowY;
            // int.MinValue marks a position that was never saved.
            if (x == int.MinValue || y == int.MinValue) return;
            // The point 60 right and 16 down from the saved corner must lie on some screen.
            // Otherwise, e.g. for a monitor no longer attached, default placement is used.
            if (!Screens.All.Any(sc => sc.WorkingArea.Contains(new PixelPoint(x + 60, y + 16)))) return;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(x, y);
        }
        catch (System.Exception ex) { Log.AddException(ex, "Położenie okna"); }
    }

    void RestoreSize()
    {
        var s = Vm?.Settings; if (s is null) return;
        var wa = Screens.ScreenFromWindow(this)?.WorkingArea;
        var scale = RenderScaling > 0 ? RenderScaling : 1.0;
        // Pixel working area divided by scaling gives units, e.g. 2560 px at 1.25 gives 2048. With
        // no screen, the caps are 4000 by 3000.
        var maxW = wa?.Width / scale ?? 4000;
        var maxH = wa?.Height / scale ?? 3000;
        // Taking the max with MinWidth stops the upper bound falling below the lower one, which
        // Math.Clamp rejects.
        Width  = System.Math.Clamp(s.WindowWidth,  MinWidth,  System.Math.Max(MinWidth,  maxW));
        Height = System.Math.Clamp(s.WindowHeight, MinHeight, System.Math.Max(MinHeight, maxH));
        if (s.WindowMaximized) WindowState = WindowState.Maximized;
    }

    void SaveSize()
    {
        var s = Vm?.Settings; if (s is null) return;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        // A minimized window keeps its last saved position. Size is stored only in normal state,
        // so the maximized size never replaces the restore size.
        if (WindowState != WindowState.Minimized) { s.WindowX = Position.X; s.WindowY = Position.Y; }
        if (WindowState == WindowState.Normal) { s.WindowWidth = Width; s.WindowHeight = Height; }
        s.Save();
    }

    /// <summary>
    /// A disabled, small-font item used as a labelled menu separator.
    /// </summary>
    internal static MenuItem Sep(string text) => new()
        { Header = text, IsEnabled = false, FontSize = 11 };
}
