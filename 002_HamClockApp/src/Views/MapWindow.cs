/*
 * Shows a map control in its own window, which takes the owner's icon and data context and keeps
 * its position, size and state in an INI section. The constructor calls Place to restore a saved
 * position if it lands on a current screen. Otherwise the window opens maximized on another
 * monitor, or centred on the owner. Closing calls Remember to write the values back. F11 toggles
 * full screen, and Escape leaves it unless the key came from a text box.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using HamClock.App.Services;
using HamClock.Core.Infrastructure;

namespace HamClock.App.Views;

public sealed class MapWindow : Window
{
    private const string Section = "MAPWINDOW";
    private readonly IniFile _ini;
    /// <summary>
    /// Holds the state from before full screen. Leaving full screen goes back to Maximized only if
    /// that was the earlier state, otherwise to Normal.
    /// </summary>
    private WindowState _beforeFull;

    public MapWindow(Control map, Window owner, IniFile ini)
    {
        _ini = ini;
        Title = "N0CALL HamClock - " + Lang.getText("Dock", "MapWindowTitle", "map");
        Icon = owner.Icon;
        DataContext = owner.DataContext;
        MinWidth = 420; MinHeight = 320; Width = 1200; Height = 760;
        Content = new Border { Padding = new Avalonia.Thickness(6), Child = map };
        Place(owner);
        KeyDown += OnKey;
        Closing += (_, _) => Remember();
    }

    public bool IsFullScreen => WindowState == WindowState.FullScreen;

    public void ToggleFullScreen()
    {
        if (IsFullScreen) WindowState = _beforeFull == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        else { _beforeFull = WindowState; WindowState = WindowState.FullScreen; }
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11) { ToggleFullScreen(); e.Handled = true; }
        else if (e.Key == Key.Escape && IsFullScreen && e.Source is not TextBox) { ToggleFullScreen(); e.Handled = true; }
    }

    private void Place(Window owner)
    {
        // int.MinValue means no position was saved.
        int x = _ini.ReadInt(Section, "X", int.MinValue), y = _ini.ReadInt(Section, "Y", int.MinValue);
        double w = _ini.ReadDouble(Section, "WIDTH", 0), h = _ini.ReadDouble(Section, "HEIGHT", 0);
        // The probe point sits 60 px right of and 16 px below the saved corner. If the probe is in
        // no screen's working area, the saved placement is ignored.
        var probe = new Avalonia.PixelPoint(x + 60, y + 16);
        bool saved = x != int.MinValue && y != int.MinValue && owner.Screens.All.Any(s => s.WorkingArea.Contains(probe));
        if (saved)
        {
            WindowStartupLocation = WindowStartupLocation.Manual; Position = new Avalonia.PixelPoint(x, y);
            // Saved sizes below 300×200 are ignored and the defaults stay.
            if (w >= 300 && h >= 200) { Width = w; Height = h; }
            string state = _ini.Read(Section, "STATE", "");
            if (state == "MAX") WindowState = WindowState.Maximized;
            else if (state == "FULL") WindowState = WindowState.FullScreen;
            return;
        }
        var main = owner.Screens.ScreenFromWindow(owner);
        // Takes the first screen that is not the owner's, or simply the first screen if the
        // owner's screen is unknown.
        var alt = owner.Screens.All.FirstOrDefault(s => main == null || !s.Equals(main));
        if (alt != null && owner.Screens.All.Count > 1)
        {
            var area = alt.WorkingArea; double scale = alt.Scaling > 0 ? alt.Scaling : 1;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Sizes are in device-independent units. For example, a 1920 px wide area at scaling
            // 1.5 gives 1920 / 1.5 × 0.8 = 1024 wide. The position inset uses raw pixels.
            Width = Math.Max(600, area.Width / scale * .8); Height = Math.Max(400, area.Height / scale * .8);
            Position = new Avalonia.PixelPoint(area.X + (int)(area.Width * .1), area.Y + (int)(area.Height * .1));
            WindowState = WindowState.Maximized;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    public void Remember()
    {
        // The state is written before the guards below, so a minimized window stores an empty
        // state.
        _ini.Write(Section, "STATE", WindowState == WindowState.Maximized ? "MAX" : WindowState == WindowState.FullScreen ? "FULL" : "");
        if (ClientSize.Width < 100 || WindowState == WindowState.Minimized) return;
        _ini.Write(Section, "X", Position.X); _ini.Write(Section, "Y", Position.Y);
        // Size is saved only in the Normal state, so maximized or full-screen dimensions never
        // replace the restored size.
        if (WindowState != WindowState.Normal) return;
        _ini.Write(Section, "WIDTH", Math.Round(ClientSize.Width)); _ini.Write(Section, "HEIGHT", Math.Round(ClientSize.Height));
    }
}
