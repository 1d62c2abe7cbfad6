/*
 * Runs the real main, settings and satellite windows on Avalonia's headless platform and checks
 * what they show and what they write to the configuration file. Docking tests apply the standard
 * preset, pump the dispatcher, act on the window, then close it and read the saved layout back
 * from the ini file. Splitters are dragged by simulated mouse input at their centre.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HamClock.App.Services;
using HamClock.App.ViewModels;
using HamClock.App.Views;
using HamClock.Core.Infrastructure;
using HamClock.Core.Propagation;

[assembly: AvaloniaTestApplication(typeof(HamClock.Tests.WindowTestApp))]

namespace HamClock.Tests;

/// <summary>The program's own App (styles, resources) on the headless platform.</summary>
public static class WindowTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HamClock.App.App>().WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

[Collection("Offline")]
public class WindowTests
{
    /// <summary>
    /// Every panel the saved layout must dock, each exactly once.
    /// </summary>
    static readonly string[] Panels =
        ["DE", "DX", "VOACAP", "SUN", "CLUSTER", "QSO", "WSJTX", "PSK", "DXPED", "POTA", "SOTA", "WWFF", "LLOTA", "CONTESTS", "SATS"];

    static MainViewModel NewViewModel()
    {
        // No test reaches an outside host.
        NetPolicy.Offline = true;
        return new MainViewModel();
    }

    [AvaloniaFact]
    public void MainWindowDocksEveryPanelAndSavesTheLayout()
    {
        var vm = NewViewModel();
        var win = new MainWindow { DataContext = vm };
        win.Show();
        win.ApplyPresetForTest("standard");
        Dispatcher.UIThread.RunJobs();
        // The first panel of each group is on screen.
        foreach (var name in new[] { "DePanel", "DxPanel", "VoacapPanel", "SunPanel", "ClusterPanel", "QsoPanel", "DxpedPanel" })
            Assert.Same(win, TopLevel.GetTopLevel(win.FindControl<Control>(name)));
        win.Close();
        // Closing writes the layout: every panel is docked in a zone, none hidden.
        var ini = new IniFile(AppPaths.ConfigFile);
        // Each zone value is split on | and + into groups, and the panel name is the part before
        // the colon with any trailing * removed. Comparing the sorted lists checks that each panel
        // appears exactly once across the three zones.
        var docked = new[] { "LEFT", "RIGHT", "BOTTOM" }
            .SelectMany(z => ini.Read("DOCK_LANDSCAPE", z, "").Split(['|', '+'], StringSplitOptions.RemoveEmptyEntries))
            .Select(g => g.Split(':')[0].TrimEnd('*'));
        Assert.Equal(Panels.Order(), docked.Order());
        // The "?" default would come back if the key were missing, so an empty result shows that
        // HIDDEN was written and holds nothing.
        Assert.Equal("", ini.Read("DOCK_LANDSCAPE", "HIDDEN", "?"));
    }

    [AvaloniaFact]
    public void DraggingTheBarsResizesColumnAndGroupAndTheLayoutKeepsThem()
    {
        var win = new MainWindow { DataContext = NewViewModel(), Width = 1400, Height = 900 };
        win.Show();
        win.ApplyPresetForTest("standard");
        Dispatcher.UIThread.RunJobs();
        var bars = win.GetVisualDescendants().OfType<Control>().Where(c => c.GetType().Name == "DockSplitter").ToList();
        // The bar right of the left column, then the bar under DE (the first group of that column).
        Drag(win, bars.First(b => b.Bounds.Width is > 0 and < 10), new Vector(80, 0));
        // A thin horizontal bar narrower than 500 pixels lies inside a column; dragging it 60
        // pixels down must leave DE's saved share starting with 1.
        Drag(win, bars.First(b => b.Bounds.Height is > 0 and < 10 && b.Bounds.Width < 500), new Vector(0, 60));
        win.Close();
        var ini = new IniFile(AppPaths.ConfigFile);
        Assert.Equal("390", ini.Read("DOCK_LANDSCAPE", "LEFT_W", ""));
        Assert.StartsWith("DE:1.", ini.Read("DOCK_LANDSCAPE", "LEFT", ""));
    }

    static void Drag(Window win, Control bar, Vector by)
    {
        // Presses, moves and releases at the bar's centre in window coordinates. It then runs
        // queued jobs and layout so the new sizes are in place.
        var at = bar.TranslatePoint(new Point(bar.Bounds.Width / 2, bar.Bounds.Height / 2), win)!.Value;
        win.MouseDown(at, Avalonia.Input.MouseButton.Left);
        win.MouseMove(at + by);
        win.MouseUp(at + by, Avalonia.Input.MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        win.UpdateLayout();
    }

    [AvaloniaFact]
    public void SettingsDialogSavesTheCallSign()
    {
        var dlg = new SettingsWindow { DataContext = new SettingsViewModel(new AppSettings(), "", []) };
        dlg.Show();
        // The first text box takes the call in lower case. The default button closes the dialog,
        // and the call is stored in upper case under STATION MY_CALL.
        dlg.GetVisualDescendants().OfType<TextBox>().First().Text = "sp9xyz";
        dlg.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(dlg.IsVisible);
        Assert.Equal("SP9XYZ", new IniFile(AppPaths.ConfigFile).Read("STATION", "MY_CALL", ""));
    }

    [AvaloniaFact]
    public void SettingsDialogOpensWithTheLinksOwnStatus()
    {
        var link = new SettingsViewModel.RalConnection((_, _, _) => { }, () => { },
            () => "Rig and Log: 127.0.0.1:52250: connected", () => true);
        var svm = new SettingsViewModel(new AppSettings(), "", [], link);
        // The status text and connecting state come from the link's last two delegates when the
        // view model is built.
        Assert.Equal(("Rig and Log: 127.0.0.1:52250: connected", true), (svm.RalTcpStatus, svm.RalConnecting));
    }

    [AvaloniaFact]
    public void SatelliteWindowOpensForATrackedSatellite()
    {
        // Elements for 25544 are written straight into the cache before the view model starts, and
        // that satellite is marked as tracked.
        File.WriteAllText(Path.Combine(PropagationNet.CacheDir, "amateur.tle"),
            "ISS (ZARYA)\n" +
            "1 25544U 98067A   08264.51782528 -.00002182  00000-0 -11606-4 0  2927\n" +
            "2 25544  51.6416 247.4627 0006703 130.5360 325.0288 15.72125391563537\n");
        new AppSettings().SatTracked = "25544";
        var vm = NewViewModel();
        // The cached elements are read off the UI thread; the list fills once they are in.
        for (int i = 0; i < 200 && vm.SatRows.Count == 0; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        var win = new SatelliteWindow { DataContext = vm.CreateSatelliteViewModel() };
        win.Show();
        var svm = (SatelliteViewModel)win.DataContext!;
        // The satellite view model selects the tracked satellite and gives it an orbit text.
        Assert.Equal(25544, svm.Selected?.Norad);
        Assert.NotEqual("", svm.OrbitText);
        win.Close();
    }
}
