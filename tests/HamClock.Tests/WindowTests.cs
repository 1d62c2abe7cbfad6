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
        AppBuilder.Configure<HamClock.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class WindowTests
{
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
            Assert.Same(win, win.FindControl<Control>(name)!.GetVisualRoot());
        win.Close();
        // Closing writes the layout: every panel is docked in a zone, none hidden.
        var ini = new IniFile(AppPaths.ConfigFile);
        var docked = new[] { "LEFT", "RIGHT", "BOTTOM" }
            .SelectMany(z => ini.Read("DOCK_LANDSCAPE", z, "").Split('|', '+', StringSplitOptions.RemoveEmptyEntries))
            .Select(g => g.Split(':')[0].TrimEnd('*'));
        Assert.Equal(Panels.Order(), docked.Order());
        Assert.Equal("", ini.Read("DOCK_LANDSCAPE", "HIDDEN", "?"));
    }

    [AvaloniaFact]
    public void SettingsDialogSavesTheCallSign()
    {
        var dlg = new SettingsWindow { DataContext = new SettingsViewModel(new AppSettings(), "", []) };
        dlg.Show();
        dlg.GetVisualDescendants().OfType<TextBox>().First().Text = "sp9xyz";
        dlg.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(dlg.IsVisible);
        Assert.Equal("SP9XYZ", new IniFile(AppPaths.ConfigFile).Read("STATION", "MY_CALL", ""));
    }

    [AvaloniaFact]
    public void SatelliteWindowOpensForATrackedSatellite()
    {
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
        Assert.Equal(25544, svm.Selected?.Norad);
        Assert.NotEqual("", svm.OrbitText);
        win.Close();
    }
}
