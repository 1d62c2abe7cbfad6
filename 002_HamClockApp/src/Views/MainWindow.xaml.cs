/*
 * The main window arranges the station panels and the world map in a dock and moves the map
 * between that dock and a separate window. The constructor wires list taps, menus and window
 * events. The dock is built only once a MainViewModel arrives as DataContext: OnDataContextChanged
 * subscribes to its satellite events and calls BuildDock, which registers every panel, restores
 * floating panels, decides where the map starts and picks an orientation. `_dock`, `_mapWindow`
 * and `_closing` are shared by the layout, menu and map-window code. Layout changes are saved
 * through a two-second debounce timer, and the layout, map-window flag and window size are all
 * saved again on closing.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HamClock.App.Controls;
using HamClock.App.Services;
using HamClock.App.ViewModels;
using Avalonia.Platform.Storage;
using HamClock.App.Views.Dock;
using HamClock.Core.Infrastructure;

namespace HamClock.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Debounce timer: each dock change stops and restarts it, so the layout is saved once, two
    /// seconds after the last change in a burst.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>Silnik docka - od otwarcia ustawień do zamknięcia okna. Null
    /// do chwili pojawienia się ustawień (wtedy okno nie ma czym wypełnić).</summary>
    private DockManager? _dock;

    /// <summary>
    /// Non-null exactly while the map is shown in its own window; the menu, buttons and saved
    /// MAPWINDOW/OPEN flag are all derived from this.
    /// </summary>
    private MapWindow? _mapWindow;
    /// <summary>
    /// Set at the start of closing so that the map window's Closed handler and the posted
    /// orientation check do not rebuild the layout during shutdown.
    /// </summary>
    private bool _closing;

    // Menu PANELE - pozycje paneli, zaznaczenia odświeżane przy każdym otwarciu menu.
    private readonly List<(MenuItem Item, DockItem Dock)> _panelToggles = new();
    /// <summary>
    /// Kept so RefreshPanelsMenu can re-check the layout radio items against
    /// Settings.LayoutOrientation each time the menu opens.
    /// </summary>
    private MenuItem? _miAuto, _miLandscape, _miPortrait;
    private MenuItem? _miMapWindow;
    private readonly List<MenuItem> _qsoModeItems = new();
    /// <summary>
    /// The view model whose satellite events are currently subscribed, remembered so a later
    /// DataContext change can unsubscribe it.
    /// </summary>
    private MainViewModel? _hooked;
    /// <summary>
    /// Read from MAPWINDOW/OPEN in BuildDock; the Opened handler uses it to reopen the map window
    /// once the main window is on screen.
    /// </summary>
    private bool _mapOutAtStart;
    private SatelliteWindow? _satWindow;
    /// <summary>
    /// Hard cast: throws if the button's flyout is not a MenuFlyout.
    /// </summary>
    private MenuFlyout PanelsMenu => (MenuFlyout)PanelsButton.Flyout!;

    /// <summary>UWAGA: w konstruktorze DataContext jest jeszcze null -
    /// dock buduje dopiero OnDataContextChanged.</summary>
    private MainViewModel? Vm => DataContext as MainViewModel;

    // ── INICYALIZACJA ─────────────────────────────────

    public MainWindow()
    {
        InitializeComponent();
        SetRowTemplates();

        // All five spot lists share one tap handler.
        ClusterList.Tapped += OnSpotTapped;
        PotaList.Tapped += OnSpotTapped;
        SotaList.Tapped += OnSpotTapped;
        WwffList.Tapped += OnSpotTapped;
        LlotaList.Tapped += OnSpotTapped;

        DecodeList.DoubleTapped += OnDecodeDoubleTapped;

        // Podwójne kliknięcie na liście satelitów otwiera okno satelitów.
        SatList.DoubleTapped += (_, _) => OnSatellites(null!, new RoutedEventArgs());

        // Panels can also be shown or hidden by dragging, so the check marks are resynced on every
        // opening rather than only at build time.
        PanelsMenu.Opening += (_, _) => RefreshPanelsMenu();

        BuildQsoModeMenu();
        // Tick stops the timer first, so it fires once per restart instead of repeating.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveLayout(); };

        // The size is restored first; the dock's pending floating panels and the map window open
        // only after the main window exists.
        Opened += (_, _) =>
        {
            RestoreSize();
            _dock?.OpenPendingFloats();
            if (_mapOutAtStart) OpenMapWindow();
        };
        // `_closing` is set before the map window is closed, so its Closed handler skips putting
        // the map back and saving again. SaveLayout runs while `_mapWindow` is still set, so a map
        // that was out is stored as open for the next start.
        Closing += (_, _) =>
        {
            _closing = true;
            SaveLayout();
            _dock?.Shutdown();
            _mapWindow?.Remember();
            _mapWindow?.Close();
            SaveSize();
        };

        // Posted at Background priority so the orientation check reads BodyHost bounds after the
        // layout pass has settled.
        BodyHost.SizeChanged += (_, _) =>
            Dispatcher.UIThread.Post(UpdateOrientation, DispatcherPriority.Background);

        // Kliknięcia myszy (tylko w trybie debugowania) do logu.
        if (Log.DebugMode)
            AddHandler(PointerPressedEvent, (_, e) =>
                Log.Add($"[DBG] Mysz: naciśnięcie {e.GetPosition(this)} → {e.Source?.GetType().Name}"),
                Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_hooked != null)
        {
            _hooked.SatDetailsRequested -= OnSatDetailsRequested;
            _hooked.SatSelectionChanged -= OnSatSelectionChanged;
        }
        _hooked = Vm;
        if (_hooked != null)
        {
            _hooked.SatDetailsRequested += OnSatDetailsRequested;
            _hooked.SatSelectionChanged += OnSatSelectionChanged;
            // BuildDock returns early once a dock exists, so a later view model only changes the
            // event subscriptions.
            BuildDock(_hooked);
        }
    }

    /// <summary>
    /// Upper-cases text using the culture named by the current language; if that name is not a
    /// known culture, it falls back to invariant upper-casing.
    /// </summary>
    private static string Upper(string s)
    {
        try { return s.ToUpper(CultureInfo.GetCultureInfo(Lang.Current)); }
        catch (CultureNotFoundException) { return s.ToUpperInvariant(); }
    }

    // ── PANELS AREA ───────────────────────────────────

    private void BuildDock(MainViewModel vm)
    {
        if (_dock != null) return;
        var ini = vm.Settings.Ini;
        // A control can have only one parent, so the placeholder is detached from its XAML parent
        // before the dock takes it.
        DockManager.DetachControl(MapPlaceholder);
        _dock = new DockManager(this, ini, MapPlaceholder)
        {
            Changed = () => { _saveTimer.Stop(); _saveTimer.Start(); },
        };
        // The dock's body becomes the window content area; its Changed callback restarts the save
        // debounce.
        BodyHost.Children.Add(_dock.Body);

        IBrush amber = DockStyle.Amber;
        IBrush green = DockStyle.Green;
        string myQso = Lang.getText("MainWindow", "TabMyQso", "My QSOs");
        string contests = Lang.getText("MainWindow", "TabContests", "Contests");
        string sats = Lang.getText("MainWindow", "TabSatellites", "Satellites");

        _dock.Add("DE", Lang.getText("MainWindow", "DeTitle", "● DE · MY STATION"), "DE", DePanel, amber, null, true, null);
        _dock.Add("DX", Lang.getText("MainWindow", "DxTitle", "◎ DX · TARGET"), "DX", DxPanel, null, DxExtra, true, null);
        _dock.Add("VOACAP", "⌇ VOACAP · DE → DX", "VOACAP", VoacapPanel, null, null, true, null);
        _dock.Add("SUN", Lang.getText("MainWindow", "SolarTitle", "☀ SUN"),
            Lang.getText("Dock", "TabSun", "Sun"), SunPanel, amber, SunExtra, true, null);
        _dock.Add("CLUSTER", Lang.getText("MainWindow", "ClusterTitle", "◉ DX CLUSTER"),
            Lang.getText("Dock", "TabCluster", "DX cluster"), ClusterPanel, green, ClusterExtra, false, null);
        // Titles of these tabs are the localized tab text upper-cased, while the tab keeps the
        // original casing.
        _dock.Add("QSO", Upper(myQso), myQso, QsoPanel, null, null, false, null);
        _dock.Add("WSJTX", "WSJT-X", "WSJT-X", WsjtxPanel, null, null, false, null);
        _dock.Add("PSK", "PSKREPORTER", "PSKReporter", PskPanel, null, null, false, null);
        _dock.Add("DXPED", "DXPED", "DXped", DxpedPanel, amber, null, false, null);
        _dock.Add("POTA", "POTA", "POTA", PotaList, green, null, false, null);
        _dock.Add("SOTA", "SOTA", "SOTA", SotaList, new SolidColorBrush(Color.Parse("#FF9F2E")), null, false, null);
        _dock.Add("WWFF", "WWFF", "WWFF", WwffList, new SolidColorBrush(Color.Parse("#FFD54F")), null, false, null);
        _dock.Add("LLOTA", "LLOTA", "LLOTA", LlotaList, null, null, false,
            Lang.getText("MainWindow", "TipLlotaTab", "Lakes and Lagoons On The Air"));
        _dock.Add("CONTESTS", Upper(contests), contests, ContestsPanel, amber, null, false, null);
        _dock.Add("SATS", Upper(sats), sats, SatsPanel, null, null, false, null);
        // Floating panels are loaded only after every panel id has been registered.
        _dock.LoadFloats();

        // When the map was out at last exit, the dock gets no map; MapArea waits for the map
        // window that the Opened handler creates.
        _mapOutAtStart = ini.ReadBool("MAPWINDOW", "OPEN", false);
        DockManager.DetachControl(MapArea);
        _dock.Map = _mapOutAtStart ? null : MapArea;

        var settings = vm.Settings;
        PlaceOnSavedScreen(settings);
        // The starting size is the saved size clamped to the minimum, with 120 taken off the
        // height. Example: saved 800×900 gives 800×780, ratio 1.03; starting from Landscape that
        // is not below 0.95, so the layout stays Landscape.
        var start = new Size(Math.Max(MinWidth, settings.WindowWidth),
                             Math.Max(MinHeight, settings.WindowHeight) - 120);
        _dock.SetMode(ChooseOrientation(DockOrientation.Landscape, start), _mapOutAtStart);
        UpdateMapButtons();
        BuildPanelsMenu();
    }

    public void ShowPanel(string id)
    {
        var it = _dock?.Find(id);
        if (it != null) _dock!.Show(it);
    }

    /// <summary>
    /// An explicit LANDSCAPE or PORTRAIT setting wins. In AUTO mode a zero-sized area keeps the
    /// current orientation; otherwise the width-to-height ratio decides with a dead band between
    /// 0.95 and 1.05. Example: in Landscape, a ratio of 0.97 stays Landscape and 0.94 switches;
    /// back in Portrait, it takes more than 1.05 to switch again.
    /// </summary>
    private DockOrientation ChooseOrientation(DockOrientation now, Size size)
    {
        var lo = Vm?.Settings.LayoutOrientation ?? "AUTO";
        if (lo == "LANDSCAPE") return DockOrientation.Landscape;
        if (lo == "PORTRAIT") return DockOrientation.Portrait;
        if (size.Width <= 0 || size.Height <= 0) return now;
        double ratio = size.Width / size.Height;
        // Histereza wokół kwadratu, żeby układ nie przeskakiwał przy małych zmianach rozmiaru.
        if (now != DockOrientation.Portrait)
            return ratio < 0.95 ? DockOrientation.Portrait : DockOrientation.Landscape;
        return ratio > 1.05 ? DockOrientation.Landscape : DockOrientation.Portrait;
    }

    /// <summary>
    /// Reached through the posted SizeChanged callback; it does nothing before the dock exists or
    /// while closing, and calls SetMode only when the orientation actually changes.
    /// </summary>
    private void UpdateOrientation()
    {
        if (_dock == null || _closing) return;
        var o = ChooseOrientation(_dock.Orientation, BodyHost.Bounds.Size);
        if (o != _dock.Orientation) _dock.SetMode(o, _dock.MapOut);
    }

    /// <summary>
    /// Public entry with the same re-evaluation, letting outside code apply a changed orientation
    /// setting immediately; unlike UpdateOrientation it does not check `_closing`.
    /// </summary>
    public void ApplyLayoutSetting()
    {
        if (_dock == null) return;
        var o = ChooseOrientation(_dock.Orientation, BodyHost.Bounds.Size);
        if (o != _dock.Orientation) _dock.SetMode(o, _dock.MapOut);
    }

    /// <summary>
    /// Needs both a dock and a view model. It stores the dock layout, records whether the map
    /// window exists, then persists the settings.
    /// </summary>
    private void SaveLayout()
    {
        if (_dock == null || Vm is not MainViewModel vm) return;
        _dock.Save();
        vm.Settings.Ini.Write("MAPWINDOW", "OPEN", _mapWindow != null);
        vm.Settings.Save();
    }

    private void RefreshPanelsMenu()
    {
        foreach (var (it, d) in _panelToggles)
            it.IsChecked = d.IsShown;
        var lo = Vm?.Settings.LayoutOrientation ?? "AUTO";
        if (_miAuto != null) _miAuto.IsChecked = lo == "AUTO";
        if (_miLandscape != null) _miLandscape.IsChecked = lo == "LANDSCAPE";
        if (_miPortrait != null) _miPortrait.IsChecked = lo == "PORTRAIT";
        if (_miMapWindow != null) _miMapWindow.IsChecked = _mapWindow != null;
    }

    /// <summary>
    /// Rebuilds the menu from scratch in this order: layout radio items, map-window toggle,
    /// presets, one check item per dock panel, then a disabled help text. It leaves the menu empty
    /// if there is no dock.
    /// </summary>
    private void BuildPanelsMenu()
    {
        var items = PanelsMenu.Items;
        items.Clear();
        _panelToggles.Clear();
        if (_dock == null) return;

        items.Add(Sep(Lang.getText("Dock", "MenuLayout", "WINDOW LAYOUT")));
        _miAuto = RadioItem(Lang.getText("Dock", "LayoutAuto",
            "Automatic - by the window shape (taller than wide = vertical)"), "AUTO");
        _miLandscape = RadioItem(Lang.getText("Dock", "LayoutLandscape",
            "Horizontal - map in the middle, panels at the sides"), "LANDSCAPE");
        _miPortrait = RadioItem(Lang.getText("Dock", "LayoutPortrait",
            "Vertical - map on top, two columns of panels below"), "PORTRAIT");

        items.Add(new Separator());
        _miMapWindow = new MenuItem
        {
            Header = Lang.getText("Dock", "MenuMapWindow",
                "The map in a separate window (second monitor; F11 - full screen)"),
            ToggleType = MenuItemToggleType.CheckBox,
        };
        // The action is posted at Loaded priority, so it runs after the menu click handling has
        // returned rather than inside it.
        _miMapWindow.Click += (_, _) =>
            Dispatcher.UIThread.Post(() => ToggleMapWindow(), DispatcherPriority.Loaded);
        items.Add(_miMapWindow);

        items.Add(new Separator());
        items.Add(Sep(Lang.getText("Dock", "MenuPresets", "READY LAYOUTS")));
        foreach (var (key, title) in DockManager.Presets)
        {
            var mi = new MenuItem { Header = title };
            mi.Click += (_, _) => Dispatcher.UIThread.Post(() => ApplyPreset(key), DispatcherPriority.Loaded);
            items.Add(mi);
        }

        items.Add(new Separator());
        items.Add(Sep(Lang.getText("Dock", "MenuShow", "SHOW / HIDE")));
        foreach (var it in _dock.Items)
        {
            var item = it;
            var mi = new MenuItem { Header = item.Short, ToggleType = MenuItemToggleType.CheckBox, IsChecked = item.IsShown };
            mi.Click += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                // Whether to show or hide is decided from the panel's state when the posted action
                // runs, not from the state at menu-build time.
                if (!item.IsShown) _dock!.Show(item); else _dock!.Hide(item);
            }, DispatcherPriority.Loaded);
            items.Add(mi);
            _panelToggles.Add((mi, item));
        }

        items.Add(new Separator());
        // Disabled item used only to display wrapped help text inside the menu.
        items.Add(new MenuItem
        {
            Header = new TextBlock
            {
                Text = Lang.getText("Dock", "MenuHelp",
                    "Move a panel by dragging it by its title: to the other column, under the " +
                    "map, to a separate window or onto another panel's title (tabs) - " +
                    "or with its ⋯ menu. Resize with the bars between panels. " +
                    "The layout is remembered separately for a horizontal and a vertical " +
                    "window and with the map in a separate window."),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 340,
                FontSize = 11.5,
            },
            IsEnabled = false,
        });
    }

    /// <summary>
    /// Public hooks that drive presets, the map window and floating panels directly, bypassing the
    /// menus.
    /// </summary>
    public void ApplyPresetForTest(string key) => ApplyPreset(key);

    public void OpenMapWindowForTest() => OpenMapWindow();

    public void FloatPanelForTest(string id)
    {
        var it = _dock?.Find(id);
        if (it != null) _dock!.Float(it);
    }

    /// <summary>
    /// Exceptions from the dock self-test are logged, not rethrown.
    /// </summary>
    public async Task DockSelfTestAsync()
    {
        if (_dock == null) return;
        try { await _dock.SelfTest(); }
        catch (Exception ex) { Log.AddException(ex, "Test dokowania"); }
    }

    /// <summary>
    /// Only the "twoscreens" preset uses the map window: it is opened for that preset and closed
    /// for any other. This happens before the dock applies the preset, so the map-out mode is
    /// already in place.
    /// </summary>
    private void ApplyPreset(string key)
    {
        if (_dock == null) return;
        if (key == "twoscreens" && _mapWindow == null)
            OpenMapWindow();
        else if (key != "twoscreens" && _mapWindow != null)
            CloseMapWindow();
        _dock.ApplyPreset(key);
    }

    /// <summary>
    /// Picks the first visible map under MapArea; with none, the zoom buttons do nothing.
    /// </summary>
    private WorldMapBase? VisibleMap()
        => MapArea.GetVisualDescendants().OfType<WorldMapBase>().FirstOrDefault(m => m.IsVisible);

    /// <summary>
    /// Zooming in by 1.5 and out by 1/1.5 returns to the same scale.
    /// </summary>
    private void OnZoomIn(object sender, RoutedEventArgs e) => VisibleMap()?.ZoomBy(1.5);
    private void OnZoomOut(object sender, RoutedEventArgs e) => VisibleMap()?.ZoomBy(1.0 / 1.5);
    private void OnZoomReset(object sender, RoutedEventArgs e) => VisibleMap()?.ResetView();

    private void BuildQsoModeMenu()
    {
        var flyout = (MenuFlyout)QsoModeButton.Flyout!;
        for (int i = 0; i < MainViewModel.QsoModeNames.Count; i++)
        {
            // The for-loop variable is one variable shared by all iterations, so each click
            // handler captures its own copy of the mode index.
            int mode = i;
            var it = new MenuItem
            {
                Header = MainViewModel.QsoModeNames[i],
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "qso",
            };
            it.Click += (_, _) => { if (Vm is MainViewModel m) m.QsoMapMode = mode; };
            flyout.Items.Add(it);
            _qsoModeItems.Add(it);
        }
        // Radio checks are synced to the view model's QsoMapMode on every opening, since the mode
        // can change elsewhere.
        flyout.Opening += (_, _) =>
        {
            for (int j = 0; j < _qsoModeItems.Count; j++)
                _qsoModeItems[j].IsChecked = Vm?.QsoMapMode == j;
        };
    }

    // ── OKNO MAPY ─────────────────────────────────────

    private void OnMapWindow(object sender, RoutedEventArgs e) => ToggleMapWindow();
    /// <summary>
    /// Full screen applies only when the map window is open.
    /// </summary>
    private void OnMapFullScreen(object sender, RoutedEventArgs e) => _mapWindow?.ToggleFullScreen();

    private void ToggleMapWindow()
    {
        if (_mapWindow is null) OpenMapWindow(); else CloseMapWindow();
    }

    private void OpenMapWindow()
    {
        if (_dock == null || Vm is not MainViewModel vm) return;
        // A second open request just activates the existing window.
        if (_mapWindow != null) { _mapWindow.Activate(); return; }
        try
        {
            // Order matters: the dock releases the map and MapArea is detached before the new
            // window takes it; the dock then switches to map-out mode before the window is shown
            // and the flag is saved. Failures are logged.
            _dock.Map = null;
            DockManager.DetachControl(MapArea);
            var w = new MapWindow(MapArea, this, vm.Settings.Ini);
            _mapWindow = w;
            // The handler captures this particular window, so OnMapWindowClosed can ignore a
            // window that is no longer current.
            w.Closed += (_, _) => OnMapWindowClosed(w);
            _dock.SetMode(_dock.Orientation, true);
            UpdateMapButtons();
            w.Show();
            SaveLayout();
            Log.Add("Mapa w osobnym oknie");
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "Okno mapy");
        }
    }

    private void CloseMapWindow() => _mapWindow?.Close();

    /// <summary>
    /// Stale windows are ignored. The frame's child is cleared so MapArea can be re-parented;
    /// during application shutdown it stops there. Otherwise the map returns to the dock in map-in
    /// mode and the layout is saved.
    /// </summary>
    private void OnMapWindowClosed(MapWindow w)
    {
        if (_mapWindow != w) return;
        _mapWindow = null;
        if (w.Content is Border frame) frame.Child = null;
        if (_closing || _dock == null) return;
        _dock.Map = MapArea;
        _dock.SetMode(_dock.Orientation, false);
        UpdateMapButtons();
        SaveLayout();
        Activate();
    }

    /// <summary>
    /// The "on" class and tooltip reflect whether the map is out, and the full-screen button is
    /// visible only while it is.
    /// </summary>
    private void UpdateMapButtons()
    {
        bool out_ = _mapWindow != null;
        MapWindowButton.Classes.Set("on", out_);
        ToolTip.SetTip(MapWindowButton,
            out_ ? Lang.getText("MainWindow", "TipMapBack", "Map back to the main window (or close this window)")
                 : Lang.getText("MainWindow", "TipMapWindow",
                     "The map in a separate window (e.g. full screen on a second monitor)"));
        MapFullButton.IsVisible = out_;
    }

    /// <summary>
    /// Satellite detail requests from the view model reuse the satellites button handler with a
    /// null sender.
    /// </summary>
    private void OnSatDetailsRequested() => OnSatellites(null!, new RoutedEventArgs());

}
