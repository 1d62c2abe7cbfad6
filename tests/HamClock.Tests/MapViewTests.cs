/*
 * Headless UI tests of the three map views, in which a click sets the view model's DX target to
 * the place under the mouse or to a nearby map point. Each test shows its map in a 720 by 360
 * window, and the pixel arithmetic depends on that size. Because NetPolicy.Offline is a
 * process-wide switch, the class runs in the Offline collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using HamClock.App.Controls;
using HamClock.App.ViewModels;
using HamClock.Core.Infrastructure;

namespace HamClock.Tests;

[Collection("Offline")]
public class MapViewTests
{
    /// <summary>A 720×360 window: the flat map shows 2 px per degree, (0, 0) in the middle.</summary>
    static (Window, MainViewModel) Show(WorldMapBase map)
    {
        // Offline is set before MainViewModel is built, so the view model sees it from the start.
        NetPolicy.Offline = true;
        var vm = new MainViewModel();
        var win = new Window { Width = 720, Height = 360, Content = map, DataContext = vm };
        win.Show();
        // RunJobs drains the dispatcher queue so layout finishes before the first click.
        Dispatcher.UIThread.RunJobs();
        return (win, vm);
    }

    static void Click(Window win, double x, double y)
    {
        win.MouseDown(new Point(x, y), MouseButton.Left);
        win.MouseUp(new Point(x, y), MouseButton.Left);
        // Runs pending UI jobs so that the click's effect on the view model is visible to the
        // assertion.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void FlatMapClickPicksTheDxTargetThereAndZoomResets()
    {
        var map = new FlatMapView();
        var (win, vm) = Show(map);
        // At 2 px per degree, x 560 is (560 - 360) / 2 = 100 E and y 80 is (180 - 80) / 2 = 50 N.
        Click(win, 560, 80);
        Assert.Equal((50.0, 100.0), (vm.Dx!.Lat, vm.Dx.Lon));
        map.ZoomBy(2);
        // After ZoomBy(2) each degree spans 4 px about the centre, so the same pixel maps to 25 N
        // 50 E.
        Click(win, 560, 80);
        Assert.Equal((25.0, 50.0), (vm.Dx!.Lat, vm.Dx.Lon));
        map.ResetView();
        // ResetView returns to 2 px per degree: x 200 gives -80 and y 300 gives -60.
        Click(win, 200, 300);
        Assert.Equal((-60.0, -80.0), (vm.Dx!.Lat, vm.Dx.Lon));
        win.Close();
    }

    [AvaloniaFact]
    public void ClickNearAMapPointPicksThePointNotThePlace()
    {
        var (win, vm) = Show(new FlatMapView());
        vm.MapPoints = [new MapPoint(10, 20, Colors.Orange, MapPointKind.Dx) { Title = "K1ABC" }];
        // The point at 10 N 20 E sits at pixel (400, 160); the click is 4 px right and 3 px up,
        // close enough to pick the point and take its title as the DX call.
        Click(win, 360 + 40 + 4, 180 - 20 - 3);
        Assert.Equal(("K1ABC", 10.0, 20.0), (vm.Dx!.Call, vm.Dx.Lat, vm.Dx.Lon));
        win.Close();
    }

    [AvaloniaFact]
    public void CentreOfAzimuthalIsDeAndOfGlobeIsWhereCenterOnTurnedIt()
    {
        var (win, vm) = Show(new AzimuthalMapView());
        vm.Home = new MapMarker(52.2, 21.0, "DE");
        // The centre of the azimuthal view is the home location, so a click there returns DE's
        // coordinates to six places.
        Click(win, 360, 180);
        Assert.Equal((52.2, 21.0), (Math.Round(vm.Dx!.Lat, 6), Math.Round(vm.Dx.Lon, 6)));
        win.Close();

        var globe = new GlobeMapView();
        (win, vm) = Show(globe);
        globe.CenterOn(-33.9, 151.2, 2);
        Click(win, 360, 180);
        Assert.Equal((-33.9, 151.2), (Math.Round(vm.Dx!.Lat, 6), Math.Round(vm.Dx.Lon, 6)));
        // Off the disc nothing is picked.
        var before = vm.Dx;
        // Pixel (2, 2) lies outside the globe disc, so the DX target must stay the same object.
        Click(win, 2, 2);
        Assert.Same(before, vm.Dx);
        win.Close();
    }
}
