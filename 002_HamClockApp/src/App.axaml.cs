/*
 * Builds the main view model and window, connects window lifetime and second-instance commands to
 * the view model, then reads command-line switches that adjust layout, size, panels, map,
 * frame-rate probing and spots, and can take a delayed screenshot followed by shutdown. Most
 * switches attach handlers to the window's Opened event or start Task.Delay continuations that
 * post back to the UI thread. Their effects therefore land after the window is shown, in order of
 * their delays rather than argument order. A static restart method starts a new copy of the
 * process only from the desktop Exit event, passing the current process id to the new copy.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HamClock.App.Controls;
using HamClock.App.Services;
using HamClock.App.ViewModels;
using HamClock.App.Views;
using HamClock.Core;
using HamClock.Core.Infrastructure;

namespace HamClock.App;

public class App : Avalonia.Application
{
    /// <summary>
    /// Loads the XAML paired with this class; Avalonia calls it before
    /// OnFrameworkInitializationCompleted.
    /// </summary>
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime is handled; under any other lifetime no window or view
        // model is created and only the base call runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainViewModel();

            // Orientacja layoutu z CLI: --layout=AUTO|LANDSCAPE|PORTRAIT
            var args = desktop.Args ?? [];
            var layoutArg = args.FirstOrDefault(a =>
                a.StartsWith("--layout=", StringComparison.OrdinalIgnoreCase));
            if (layoutArg != null)
                vm.Settings.LayoutOrientation = layoutArg[9..].ToUpperInvariant();

            var win = new Views.MainWindow { DataContext = vm };
            desktop.MainWindow = win;
            // Closing the main window ends the application even while secondary windows such as
            // settings or satellites are still open.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // vm.Shutdown is subscribed both here and to Exit below, so it may be called from both
            // events during one exit.
            desktop.ShutdownRequested += (_, _) => vm.Shutdown();

            // Posting lets the view model raise ExitRequested from any thread; closing the window
            // then ends the app through OnMainWindowClose.
            vm.ExitRequested += () => Dispatcher.UIThread.Post(() => win.Close());

            vm.ShowRequested += () =>
            {
                // Restores a minimized window before activating it so the activated window is
                // actually visible.
                if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
                win.Activate();
            };
            desktop.Exit += (_, _) => vm.Shutdown();

            // Komendy z drugiej instancji — wykonywane na wątku UI
            InstanceLink.SetCommandHandler((cmd, arg) => Dispatcher.UIThread.Post(() =>
            {
                // Commands from the instance link are posted to the UI thread because they touch
                // the window and view model; "SHOW" is handled like ShowRequested, and every other
                // command and its argument go to the view model.
                if (cmd == "SHOW")
                {
                    if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
                    win.Activate();
                }
                else vm.InstanceCommand(cmd, arg);
            }));

            // rozmiar okna startowego z CLI (--size=WxH) — po otwarciu (Show)
            var sizeArg = args.FirstOrDefault(a =>
                a.StartsWith("--size=", StringComparison.OrdinalIgnoreCase));
            if (sizeArg != null)
            {
                // Skips the seven-character "--size=" and splits on x or X, so "--size=1280x720"
                // gives w=1280, h=720; any malformed value is ignored without a message.
                var pt = sizeArg[7..].Split('x', 'X');
                if (pt.Length == 2 && int.TryParse(pt[0], out var w) && int.TryParse(pt[1], out var h))
                    win.Opened += (_, _) => DispatcherTimer.RunOnce(() =>
                    {
                        // Setting Normal first makes the new Width and Height apply to a restored
                        // window; this runs 400 ms after the window opens.
                        win.WindowState = Avalonia.Controls.WindowState.Normal;
                        win.Width = w; win.Height = h;
                    }, TimeSpan.FromMilliseconds(400));
            }

            // docking small: samotest układu (dev)
            if (args.Any(a => a.Equals("--dock-selftest", StringComparison.OrdinalIgnoreCase)))
                win.Opened += (_, _) => DispatcherTimer.RunOnce(
                    () => win.DockSelfTestAsync(), TimeSpan.FromSeconds(3));

            // otwórz okno-panel programowo (docking small): --float=worldclock
            var floatArg = args.FirstOrDefault(a =>
                a.StartsWith("--float=", StringComparison.OrdinalIgnoreCase));
            // Drops the eight-character "--float=", so "--float=worldclock" passes "worldclock";
            // it runs 1 s after opening.
            if (floatArg != null)
                win.Opened += (_, _) => DispatcherTimer.RunOnce(
                    () => win.FloatPanelForTest(floatArg[8..]), TimeSpan.FromSeconds(1));

            // otwórz okno mapy lub wymuś preset układu (scenariusze testów)
            bool mapWin = args.Any(a => a.Equals("--mapwin", StringComparison.OrdinalIgnoreCase));
            string? preset = args.FirstOrDefault(a =>
                a.StartsWith("--preset=", StringComparison.OrdinalIgnoreCase))?[9..];
            if (mapWin || preset != null)
                win.Opened += (_, _) => DispatcherTimer.RunOnce(() =>
                {
                    // Both actions share one callback 900 ms after opening, so a preset is always
                    // applied before the map window opens.
                    if (preset != null) win.ApplyPresetForTest(preset);
                    if (mapWin) win.OpenMapWindowForTest();
                }, TimeSpan.FromMilliseconds(900));

            // licznik kadrów na wszystkie okna (weryfikacja idle/stall)
            if (args.Any(a => a.Equals("--fps", StringComparison.OrdinalIgnoreCase)))
            {
                // Statistics and the startup probe are switched on before the window exists; the
                // probe control is added only when the window content is a Panel, otherwise
                // nothing is added.
                RenderStats.Enabled = true;
                StartupProbe.Start();
                win.Opened += (_, _) =>
                {
                    // Ukryta sonda pacingu (rozmiar 1x1, HitTest off)
                    if (win.Content is Avalonia.Controls.Panel rootPanel)
                        rootPanel.Children.Add(new FramePacingProbe
                        {
                            Width = 1, Height = 1, IsHitTestVisible = false,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                        });
                };
            }

            // test pipeline'u: --test-spot=SEKUNDY:KANAL:HZ:TRYB[:GRID]
            foreach (var t in args.Where(a =>
                a.StartsWith("--test-spot=", StringComparison.OrdinalIgnoreCase)))
            {
                // Drops the twelve-character "--test-spot=" and splits on ':', so
                // "30:X:14074000:FT8" gives sec=30, channel "X", hz=14074000, mode "FT8" and an
                // empty grid; each such switch schedules its own call.
                var p = t[12..].Split(':');
                if (p.Length >= 4 && int.TryParse(p[0], out var sec) && long.TryParse(p[2], out var hz))
                {
                    string grid = p.Length > 4 ? p[4] : "";
                    // The delay completes on the thread pool, so the continuation posts to the UI
                    // thread before calling into the view model.
                    Task.Delay(TimeSpan.FromSeconds(sec)).ContinueWith(_ =>
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            _ = vm.TestSpotAsync(p[1], hz, p[3], grid)));
                }
            }

            // screenshot do pliku po chwili i zamknij (demo dla ZRZUTY.md)
            int sshIdx = Array.FindIndex(args, a => a.Equals("--screenshot", StringComparison.OrdinalIgnoreCase));
            // --screenshot needs a path right after it; without one this whole block, including
            // --view, --tab, --select-first, --tune-first, --settings and --satellites, is
            // skipped.
            if (sshIdx >= 0 && sshIdx + 1 < args.Length)
            {
                var path = args[sshIdx + 1];
                // An optional number after the path sets the delay, e.g. "--screenshot out.png 10"
                // gives 10 s; if it is absent or not an integer the delay is 25 s.
                int delaySeconds = sshIdx + 2 < args.Length && int.TryParse(args[sshIdx + 2], out var d) ? d : 25;
                var viewArg = Array.FindIndex(args, a => a.StartsWith("--view=", StringComparison.OrdinalIgnoreCase));
                // The view is set immediately from the text after "--view=", before the window
                // opens.
                if (viewArg >= 0) vm.SetMapViewCommand.Execute(args[viewArg][7..]);
                // --globe-center=LAT,LON,OBS — wymuszenie pozycji globu (weryfikacja)
                var gc = args.FirstOrDefault(a => a.StartsWith("--globe-center=", StringComparison.OrdinalIgnoreCase));
                if (gc != null)
                {
                    // Values after "--globe-center=" are comma separated and parsed with the
                    // invariant culture, so decimals must use a dot, e.g. "52.2,21.0".
                    var t = gc[15..].Split(',');
                    if (t.Length >= 2 && double.TryParse(t[0], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var lat)
                        && double.TryParse(t[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var lon))
                        win.Opened += (_, _) => DispatcherTimer.RunOnce(() =>
                        {
                            // Zoom is read only when there are exactly three parts, otherwise it
                            // is 0; two seconds after opening every GlobeMapView in the window's
                            // visual tree is centred.
                            double zoom = t.Length == 3 && double.TryParse(t[2],
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var z) ? z : 0;
                            // CenterOn na wszystkich widokach globu (panel i okno)
                            foreach (var g in win.GetVisualDescendants().OfType<GlobeMapView>())
                                g.CenterOn(lat, lon, zoom);
                        }, TimeSpan.FromSeconds(2));
                }
                // --tab=N — przełącz panel (0 DXPED, 1 POTA, 2 SOTA, 3 WWFF, 4 LLOTA, 5 CONTESTS, 6 SATS) lub nazwa
                var tab = args.FirstOrDefault(a => a.StartsWith("--tab=", StringComparison.OrdinalIgnoreCase));
                if (tab != null)
                {
                    string[] names = ["DXPED", "POTA", "SOTA", "WWFF", "LLOTA", "CONTESTS", "SATS"];
                    // A number is clamped into the seven names, so --tab=9 gives "SATS" and
                    // --tab=-1 gives "DXPED"; other text is upper-cased, e.g. "pota" gives "POTA".
                    // The panel is shown as soon as the window opens.
                    var id = int.TryParse(tab[6..], out var ti) ? names[Math.Clamp(ti, 0, names.Length - 1)] : tab[6..].ToUpperInvariant();
                    win.Opened += (_, _) => win.ShowPanel(id);
                }
                // --select-first — zaznacz pierwszy spot klastra (preferowany AS/OC/SA)
                if (args.Any(a => a.Equals("--select-first", StringComparison.OrdinalIgnoreCase)))
                    Task.Delay(TimeSpan.FromSeconds(Math.Max(3, delaySeconds - 12))).ContinueWith(_ =>
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            // Runs delaySeconds minus 12 but at least 3 s after start, e.g. 13 s
                            // for the default 25 and 3 s for 10, so the selection happens before
                            // the capture; with no rows nothing is selected.
                            var first = vm.ClusterRows.FirstOrDefault(r =>
                                r.Entity?.Continent is "AS" or "OC" or "SA")
                                ?? vm.ClusterRows.FirstOrDefault();
                            if (first != null) vm.SelectedSpot = first;
                        }));
                // --tune-first=SEK[,SEK...] — strojenie/anulowanie (test rig-panelu)
                var tuneArg = args.FirstOrDefault(a => a.StartsWith("--tune-first=", StringComparison.OrdinalIgnoreCase));
                if (tuneArg != null)
                    foreach (var t in tuneArg[13..].Split(','))
                        if (int.TryParse(t, out var sec))
                            Task.Delay(TimeSpan.FromSeconds(sec)).ContinueWith(_ =>
                                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                {
                                    // Each comma-separated integer after "--tune-first=" schedules
                                    // its own selection of the first cluster row plus
                                    // TuneTargetCommand, e.g. "5,10" fires at 5 s and 10 s;
                                    // non-integers are skipped.
                                    var first = vm.ClusterRows.FirstOrDefault();
                                    if (first != null) { vm.SelectedSpot = first; vm.TuneTargetCommand.Execute(null); }
                                }));
                // --settings[=0|1|2|3] — okno ustawień; --settings-rig=TYP —
                // typ rigu ustawiony przed otwarciem
                string? settingsArg = args.FirstOrDefault(a => a.StartsWith("--settings", StringComparison.OrdinalIgnoreCase)
                    && !a.StartsWith("--settings-rig", StringComparison.OrdinalIgnoreCase));
                // --settings-rig is excluded above so that it alone does not open the settings
                // window; "--settings" gives tab 0 and "--settings=2" gives tab 2.
                bool settings = settingsArg != null;
                int settingsTab = settingsArg is { } s
                    && s.Contains('=') && int.TryParse(s[(s.IndexOf('=') + 1)..], out var st) ? st : 0;
                // Drops the fifteen-character "--settings-rig=" and upper-cases the rest.
                string? settingsRig = args.FirstOrDefault(a =>
                    a.StartsWith("--settings-rig=", StringComparison.OrdinalIgnoreCase))?[15..].ToUpperInvariant();
                // --satellites — okno satelitów, zrzut tego okna
                bool satellites = args.Any(a => a.Equals("--satellites", StringComparison.OrdinalIgnoreCase));
                // The capture runs delaySeconds after startup, not after opening; --satellites
                // takes precedence over --settings, which takes precedence over the main-window
                // screenshot, and every branch ends in Shutdown.
                Task.Delay(TimeSpan.FromSeconds(delaySeconds)).ContinueWith(_ =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                    {
                        if (satellites)
                        {
                            var sw = new SatelliteWindow { DataContext = vm.CreateSatelliteViewModel() };
                            sw.Show(win);
                            await Task.Delay(3000);
                            // The bitmap takes the window's Bounds at 96 DPI, one pixel per
                            // logical unit, after a three-second wait for the window to render its
                            // content.
                            using var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(
                                new Avalonia.PixelSize((int)sw.Bounds.Width, (int)sw.Bounds.Height),
                                new Avalonia.Vector(96, 96));
                            rtb.Render(sw);
                            rtb.Save(path, new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
                            sw.Close();
                        }
                        else if (settings)
                        {
                            // Builds the settings model the same way for the capture, with an
                            // empty third argument and callbacks that read the connection text and
                            // state at call time.
                            var settingsVm = new SettingsViewModel(
                                vm.Settings, vm.RigNowText, [],
                                new SettingsViewModel.RalConnection(
                                    vm.ConnectDalvoBex, vm.DisconnectDalvoBex,
                                    () => vm.DalvoBexConnectionText,
                                    () => vm.DalvoBexConnecting),
                                vm.DalvoBex?.AppDir, refreshRal: vm.RefreshDalvoBexAsync);
                            if (settingsRig != null)
                                settingsVm.RigKind = settingsRig;
                            var dlg = new SettingsWindow { DataContext = settingsVm };
                            dlg.Show(win);
                            // The tab index is set after Show, and the capture waits 1.5 s before
                            // rendering.
                            dlg.Tabs.SelectedIndex = settingsTab;
                            await Task.Delay(1500);
                            using var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(
                                new Avalonia.PixelSize((int)dlg.Bounds.Width, (int)dlg.Bounds.Height),
                                new Avalonia.Vector(96, 96));
                            rtb.Render(dlg);
                            rtb.Save(path, new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
                            dlg.Close();
                        }
                        else win.SaveScreenshot(path);
                        // Ends the application once the image is written, which also runs the Exit
                        // handlers.
                        desktop.Shutdown();
                    }));
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Restartuje program: nowy proces startuje po zamknięciu bieżącego.</summary>
    public static void Restart()
    {
        // Outside the classic desktop lifetime the call does nothing and no shutdown happens.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime desktop) return;

        // Ścieżka procesu: plik programu albo host dotnet — wtedy dodaj ścieżkę .dll
        var exe = Environment.ProcessPath;
        // Without a known process path the application only shuts down and no new process is
        // started.
        if (string.IsNullOrEmpty(exe))
        {
            desktop.Shutdown();
            return;
        }

        var psi = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Environment.CurrentDirectory,
        };
        // Under the dotnet host argv[0] is the .dll path, so it is passed on first; "dotnet
        // HamClock.App.dll" relaunches as dotnet with the .dll, then --wait-pid and the current
        // id.
        if (System.IO.Path.GetFileNameWithoutExtension(exe)
                .Equals("dotnet", StringComparison.OrdinalIgnoreCase)
            && Environment.GetCommandLineArgs() is { Length: > 0 } argv
            && argv[0].EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            psi.ArgumentList.Add(argv[0]);
        // nowy proces czeka na zamknięcie TEGO procesu (pid)
        psi.ArgumentList.Add("--wait-pid");
        // The id is formatted with the invariant culture; apart from --debug, the original
        // arguments are not passed to the new process.
        psi.ArgumentList.Add(Environment.ProcessId.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        if (Log.DebugMode) psi.ArgumentList.Add("--debug");
        // start PO zamknięciu tego procesu
        desktop.Exit += (_, _) =>
        {
            try
            {
                // The new process starts from the Exit handler, its Process object is disposed at
                // once, and any start failure is only logged.
                System.Diagnostics.Process.Start(psi)?.Dispose();
                Log.Add("Restart programu (zmiana języka)");
            }
            catch (Exception ex) { Log.AddException(ex, "Restart"); }
        };
        // Shutdown raises Exit, which runs the handler above and launches the new process.
        desktop.Shutdown();
    }
}
