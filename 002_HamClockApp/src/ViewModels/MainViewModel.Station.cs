/*
 * Holds the station (DE) state, the clocks and the bindable fields for every panel of the main
 * window, and drives them from a one-second UI timer. The constructor loads the station first,
 * from HamClock settings or from Rig and Log, then starts the timer and calls OnTick once so the
 * clocks show immediately. Background services start later through a posted call. ApplyStation
 * normalises the call and locator, resolves the DXCC entity and home marker, then raises the
 * shared _mapDirty and _spotsDirty flags and requests VOACAP. OnTick consumes those flags on later
 * ticks.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using HamClock.App.Controls;
using HamClock.App.Services;
using HamClock.Core.Activity;
using HamClock.Core.Dxcc;
using HamClock.Core.Geo;
using HamClock.Core.Infrastructure;
using HamClock.Core.Propagation;
using HamClock.Core.Psk;
using HamClock.Core.DalvoBex;
using HamClock.Core.Satellites;
using HamClock.Core.Spots;
using HamClock.Core.WsjtX;

namespace HamClock.App.ViewModels;

/// <summary>
/// Model widoku głównego okna HamClock: stacja (DE), zegary, pogoda, wschody/zachody słońca
/// oraz marker DX.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    public AppSettings Settings { get; } = new();
    private readonly WeatherService _weather = new();
    /// <summary>
    /// Its token is passed to the weather request. The cancellation this causes is swallowed in
    /// RefreshDeWeatherAsync.
    /// </summary>
    private readonly CancellationTokenSource _life = new();

    public MainViewModel()
    {
        // InitStation runs before the first OnTick, so sun times and the map already use the
        // station on the first tick.
        LoadMapOptions();
        BuildBandChips();
        InitStation();
        // DispatcherTimer raises its callback on the UI thread, so OnTick sets bound properties
        // from that thread.
        _tick = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => OnTick());
        _tick.Start();
        // Fills the clocks at once instead of after the first one-second interval.
        OnTick();
        // Posted at Background priority, so services start after the constructor returns. The
        // returned task is discarded.
        Dispatcher.UIThread.Post(() => StartServicesAsync(), DispatcherPriority.Background);
    }

    public static string AppVersion
        => "v" + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(4) ?? "0.8");

    /// <summary>Współrzędne własnej stacji (lat, lon) — do filtra stref spotów itd.</summary>
    public double MyLat { get; private set; }
    /// <summary>
    /// Set only when the locator parses. With an invalid locator, Home becomes null but these keep
    /// their previous values.
    /// </summary>
    public double MyLon { get; private set; }

    // ---- Stacja (DE) ----
    [ObservableProperty] private string _myCall = "";
    [ObservableProperty] private string _myGrid = "";
    [ObservableProperty] private string _myCountry = "";
    /// <summary>
    /// Computed and not generated, so ApplyStation raises its change notification by hand.
    /// </summary>
    public bool HasQth => Home != null;

    [ObservableProperty] private string _deLatLon = "";
    [ObservableProperty] private string _deSun = "";
    [ObservableProperty] private string _deWeather = "";
    [ObservableProperty] private string _deWeatherIcon = "";

    // ---- Zegary i strefy dnia/nocy ----
    [ObservableProperty] private string _utcTime = "";
    [ObservableProperty] private string _utcDate = "";
    [ObservableProperty] private string _localTime = "";
    [ObservableProperty] private string _localDate = "";
    /// <summary>
    /// Advanced only once a minute by OnTick to turn the day/night shading.
    /// </summary>
    [ObservableProperty] private DateTime _mapTime = DateTime.UtcNow;

    // ---- DE na dole: czas lokalny stacji ----
    [ObservableProperty] private string _deLocalTime = "";
    [ObservableProperty] private string _stationSourceText = "";

    // ---- DX ----
    [ObservableProperty] private string _dxTitle = "";
    [ObservableProperty] private string _dxOperator = "";
    [ObservableProperty] private string _dxCountry = "";
    [ObservableProperty] private string _dxZones = "";
    [ObservableProperty] private string _dxGrid = "";
    [ObservableProperty] private string _dxLatLon = "";
    [ObservableProperty] private string _dxBearing = "";
    [ObservableProperty] private string _dxDistance = "";
    [ObservableProperty] private string _dxSun = "";
    [ObservableProperty] private string _dxLocalTime = "";
    [ObservableProperty] private string _dxWeather = "";
    [ObservableProperty] private string _dxWeatherIcon = "";
    [ObservableProperty] private string _dxFreq = "";
    [ObservableProperty] private string _dxBadgeText = "";
    [ObservableProperty] private string _dxBadgeTip = "";
    [ObservableProperty] private IBrush _dxBadgeBackground = Brushes.Transparent;
    [ObservableProperty] private IBrush _dxBadgeForeground = Brushes.Transparent;

    // ---- Mapa i pasma ----
    [ObservableProperty] private IReadOnlyList<MapPoint> _mapPoints = Array.Empty<MapPoint>();
    [ObservableProperty] private IReadOnlyList<MapSat> _mapSats = Array.Empty<MapSat>();
    public ObservableCollection<BandChip> BandChips { get; } = new();
    [ObservableProperty] private bool _allBands = true;
    [ObservableProperty] private string _toast = "";

    // ---- Kontesty, dxpedycje, satelity ----
    private DateTime _nextContests = DateTime.MinValue;
    private DateTime _nextDxped = DateTime.MinValue;
    private List<Dxpedition> _dxpeditions = new();
    private List<Contest> _contestList = new();
    private readonly SatelliteService _satellites = new();
    private DateTime _nextPasses = DateTime.MinValue;
    private readonly Dictionary<int, SatPass> _passes = new();
    public ObservableCollection<ContestRow> Contests { get; } = new();
    public ObservableCollection<DxpeditionRow> Dxpeditions { get; } = new();
    public ObservableCollection<SatRow> SatRows { get; } = new();
    [ObservableProperty] private string _newsTicker = Lang.getText("Feeds", "DxpedLoading", "loading…");
    [ObservableProperty] private string _contestsHeader = ContestsTitle;
    [ObservableProperty] private string _dxpedHeader = DxpeditionsTitle;
    [ObservableProperty] private string _satHeader = SatellitesTitle;
    private readonly Dictionary<int, (DateTime, List<MapSatPoint>)> _trailCache = new();

    // ---- PSKReporter ----
    private readonly PskReporterService _psk = new();
    private IReadOnlyList<PskSpot> _pskSnapshot = Array.Empty<PskSpot>();
    public ObservableCollection<PskRow> PskHeardMe { get; } = new();
    public ObservableCollection<PskRow> PskIHeard { get; } = new();
    [ObservableProperty] private string _pskStatus = "PSKReporter: " + Lang.getText("Psk", "Starting", "starting…");
    [ObservableProperty] private string _pskSummary = "";
    [ObservableProperty] private bool _pskShowHeardMe = true;

    // ---- Rig and Log ----
    private LogbookIndex _logIndex = LogbookIndex.Empty;
    private (string, int, string, int) _rigEndpoint = ("NONE", 0, "", 0);
    /// <summary>
    /// Starts as an already-completed task.
    /// </summary>
    private Task _ralQueue = Task.CompletedTask;
    [ObservableProperty] private string _rigFrequency = "";
    [ObservableProperty] private string _rigModeText = "";
    [ObservableProperty] private string _rigBand = "";
    [ObservableProperty] private string _rigSource = "";
    [ObservableProperty] private string _rigStatus = RadioPrefix + Lang.getText("DalvoBex", "RigNotConnected", "not connected");
    [ObservableProperty] private string _ralStatus = "Rig and Log: " + Lang.getText("DalvoBex", "RalNotFound", "not found");
    [ObservableProperty] private string _logSummary = "";
    [ObservableProperty] private IBrush _rigBandBrush = Brushes.Transparent;
    [ObservableProperty] private string _logbookSourceText = "";
    public ObservableCollection<QsoRow> QsoRows { get; } = new();
    [ObservableProperty] private string _qsoSummary = Lang.getText("DalvoBex", "QsoNoLogbook", "no logbook - the list shows the QSOs of the Rig and Log logbook");

    // ---- Propagacja i pogoda kosmiczna ----
    private readonly SolarService _solar = new();
    private readonly SpaceWeatherService _space = new();
    private DateTime _nextHamqsl = DateTime.MinValue;
    private DateTime _nextNoaa = DateTime.MinValue;
    private DateTime _nextSdo = DateTime.MinValue;
    public ObservableCollection<BandConditionRow> BandConditions { get; } = new();
    public ObservableCollection<KpBar> KpBars { get; } = new();
    [ObservableProperty] private string _sfi = "--";
    [ObservableProperty] private string _ssn = "--";
    [ObservableProperty] private string _kIndex = "--";
    [ObservableProperty] private string _aIndex = "--";
    [ObservableProperty] private string _xRay = "--";
    [ObservableProperty] private string _solarWind = "--";
    [ObservableProperty] private string _bz = "--";
    [ObservableProperty] private string _scales = "";
    [ObservableProperty] private string _geomagText = "";
    [ObservableProperty] private string _signalNoiseText = "";
    [ObservableProperty] private string _solarUpdated = "";
    [ObservableProperty] private string _vhfConditions = "";
    [ObservableProperty] private IBrush _kBrush = Brushes.White;
    [ObservableProperty] private IBrush _xRayBrush = Brushes.White;
    [ObservableProperty] private IBrush _bzBrush = Brushes.White;
    [ObservableProperty] private IBrush _sfiBrush = Brushes.White;
    [ObservableProperty] private IBrush _scalesBrush = Brushes.White;
    [ObservableProperty] private string _sdoCaption = "";
    [ObservableProperty] private string _moonText = "";

    // ---- Spoty ----
    private readonly SpotService _spotHttp = new();
    private readonly List<DxClusterClient> _clusters = new();
    private readonly Lock _spotLock = new();
    private readonly List<Spot> _telnetSpots = new();
    private List<Spot> _summitSpots = new();
    private List<Spot> _activationSpots = new();
    private List<LocatedSpot> _dxLocated = new();
    private List<LocatedSpot> _actLocated = new();
    /// <summary>
    /// Volatile because it is set from several paths and read by the tick. A reader sees the latest
    /// write.
    /// </summary>
    private volatile bool _spotsDirty = true;
    private DateTime _lastSpotsRebuild = DateTime.MinValue;
    private DateTime _nextActivations = DateTime.MinValue;
    private DateTime _nextSummit = DateTime.MinValue;
    public ObservableCollection<SpotRow> ClusterRows { get; } = new();
    public ObservableCollection<SpotRow> PotaRows { get; } = new();
    public ObservableCollection<SpotRow> SotaRows { get; } = new();
    public ObservableCollection<SpotRow> WwffRows { get; } = new();
    public ObservableCollection<SpotRow> LlotaRows { get; } = new();
    [ObservableProperty] private string _clusterStatus = Lang.getText("Spots", "ClusterStarting", "Cluster: starting…");
    [ObservableProperty] private string _clusterSearch = "";
    [ObservableProperty] private bool _modeCw = true;
    [ObservableProperty] private bool _modePhone = true;
    [ObservableProperty] private bool _modeData = true;
    [ObservableProperty] private string _clusterCount = "";
    /// <summary>The selected source header.</summary>
    [ObservableProperty] private string _activationsHeader = Lang.getText("Spots", "ActivationsHeader", "ACTIVATIONS");

    // ---- VOACAP ----
    private readonly VoacapEngine _voacap = new(Array.Empty<string>());
    private readonly SsnForecast _ssnForecast = new();
    /// <summary>Status message under the graph (error or "loading").</summary>
    [ObservableProperty] private string _voacapMessage = VoacapClickHint;
    /// <summary>Hour of day the graph is showing ("now" by default).</summary>
    [ObservableProperty] private int _currentHour = DateTime.UtcNow.Hour;
    /// <summary>Which band (MHz) the graph is highlighting.</summary>
    [ObservableProperty] private int _markedBand = -1;
    /// <summary>The graph header summary.</summary>
    [ObservableProperty] private string _voacapSummary = "";
    private string _ralVoacapKey = "";

    // ---- WSJT-X ----
    private readonly WsjtxService _wsjtx = new();
    private readonly Lock _wsjtxLock = new();
    private readonly List<(WsjtxDecode Decode, WsjtxText Text, long Freq, DateTime At)> _decodes = new();
    /// <summary>
    /// Keys compare case-insensitively, so "sp1abc" and "SP1ABC" share one entry.
    /// </summary>
    private readonly Dictionary<string, (string Grid, DateTime At)> _gridCache = new(StringComparer.OrdinalIgnoreCase);
    public ObservableCollection<DecodeRow> Decodes { get; } = new();
    /// <summary>WSJT-X state.</summary>
    [ObservableProperty] private string _wsjtxState = "WSJT-X: " + Lang.getText("Wsjtx", "NoPackets", "no packets");
    /// <summary>WSJT-X UDP listen endpoint.</summary>
    [ObservableProperty] private string _wsjtxListen = "";
    /// <summary>Decodes-list summary.</summary>
    [ObservableProperty] private string _decodesCount = "";

    private void InitStation()
    {
        // Must run first so _ral is loaded before ApplyStationSource reads it.
        LoadDalvoBexConfig();
        ApplyStationSource();
    }

    /// <summary>
    /// Która stacja jest ustawiona w HamClock: ustawienia HamClock (plik) czy Rig and Log
    /// (gdy włączony i stacja ma być brana z Rig and Log). Źródło widać na górze okna.
    /// </summary>
    private void ApplyStationSource()
    {
        // Settings values are the defaults. Rig and Log can override each one separately.
        string call = Settings.MyCall;
        string grid = Settings.MyGrid;
        string source = Lang.getText("MainViewModel", "SourceSettings", "HamClock settings");
        if (Settings.DalvoBexEnabled && _ral != null && Settings.StationFromDalvoBex)
        {
            var ralCall = _ral.Callsign;
            // A Rig and Log callsign shorter than 3 characters is ignored, and the settings call
            // is kept.
            if (ralCall.Length >= 3)
                call = ralCall;
            // The Rig and Log locator is used only if it converts to coordinates.
            if (Maidenhead.TryToLatLon(_ral.Grid, out _, out _))
                grid = _ral.Grid;
            // The source label switches when either the call has 3+ characters or the locator has
            // 4+ characters. A 4-character locator that failed to parse still switches the label
            // while the settings locator stays in use.
            if (_ral.Callsign.Length >= 3 || _ral.Grid.Length >= 4)
            {
                source = Lang.formatText("MainViewModel", "SourceDalvoBex",
                    "N0CALL Rig and Log (profile {0})", _ral.Profile);
                // Persists the merged pair, which may mix a Rig and Log call with a settings
                // locator.
                RememberStation(call, grid);
            }
        }
        StationSourceText = Lang.formatText("MainWindow", "StationSource",
            "station data: {0}", source);
        // Always applied, whichever source won.
        ApplyStation(call, grid);
    }

    /// <summary>
    /// Zapisuje stację odczytaną z Rig and Log w ustawieniach HamClock (tylko gdy się zmieniła).
    /// </summary>
    private void RememberStation(string call, string grid)
    {
        // Case-insensitive, so "sp5abc" versus "SP5ABC" does not rewrite the settings file on
        // every call.
        if (string.Equals(Settings.MyCall, call, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Settings.MyGrid, grid, StringComparison.OrdinalIgnoreCase))
            return;
        Settings.MyCall = call;
        Settings.MyGrid = grid;
        // If saving fails, only a log entry is written. The in-memory settings keep the new call
        // and locator.
        try
        {
            Settings.Save();
            Log.Add($"Stacja z Rig and Log zapisana w ustawieniach HamClock: {call} {grid}");
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "Zapis ustawień (stacja z Rig and Log)");
        }
    }

    public bool HasMyCall => MyCall.Length > 0;
    public bool HasMyFlag => !string.IsNullOrEmpty(MyFlag);

    public void ApplyStation(string call, string grid)
    {
        // A null call becomes "". The call is trimmed and upper-cased, e.g. " sp5abc " becomes
        // "SP5ABC".
        MyCall = (call ?? "").Trim().ToUpperInvariant();
        MyGrid = Maidenhead.Normalize(grid);
        // When no DXCC entity matches, the flag is null and the country is empty, so HasMyFlag is
        // false.
        var ent = DxccDatabase.Shared.Lookup(MyCall);
        MyFlag = ent?.FlagCode;
        MyCountry = ent?.DisplayName ?? "";
        if (Maidenhead.TryToLatLon(MyGrid, out double lat, out double lon))
        {
            MyLat = lat;
            MyLon = lon;
            // The marker is labelled with the call, or with the upper-cased locator when no call
            // is set.
            Home = new MapMarker(lat, lon, MyCall.Length > 0 ? MyCall : MyGrid.ToUpperInvariant());
            DeLatLon = LatLonText(lat, lon);
        }
        else
        {
            Home = null;
            DeLatLon = Lang.getText("MainViewModel", "SetLocator", "set the locator in the settings");
        }
        // Home changed in either branch, so bindings to HasQth must re-read it.
        OnPropertyChanged(nameof(HasQth));
        UpdateSunTimes();
        // Fire-and-forget. The method logs its own errors, so nothing is awaited here.
        _ = RefreshDeWeatherAsync();
        // Both flags make the next ticks rebuild the map and spot lists for the new home position.
        _mapDirty = true;
        _spotsDirty = true;
        RequestVoacap();
    }

    private async Task RefreshDeWeatherAsync()
    {
        // Home is copied to a local so a station change during the await cannot swap the
        // coordinates mid-call. A null Home skips weather entirely.
        var h = Home;
        if (h == null) return;
        try
        {
            var w = await _weather.GetAsync(h.Lat, h.Lon, _life.Token);
            // A null result leaves the previous weather text and icon on screen.
            if (w == null) return;
            // Numbers use the invariant culture with no decimals, e.g. "12 °C · clear · wind 15
            // km/h · 1013 hPa".
            DeWeather = Lang.formatText("MainViewModel", "WeatherDe", "{0} °C · {1} · wind {2} km/h · {3} hPa",
                w.TemperatureC.ToString("0", Fmt.Ic), w.Description,
                w.WindKmh.ToString("0", Fmt.Ic), w.PressureHpa.ToString("0", Fmt.Ic));
            DeWeatherIcon = w.Icon;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.AddException(ex, "pogoda DE"); }
    }

    // ---- Zegar: co sekunda ----
    private DateTime _lastMinute = DateTime.MinValue;
    /// <summary>
    /// Volatile for the same reason as _spotsDirty. OnTick clears it after reading.
    /// </summary>
    private volatile bool _mapDirty = true;

    private void OnTick()
    {
        var now = DateTime.UtcNow;
        var loc = DateTime.Now;
        UtcTime = now.ToString("HH:mm:ss", Fmt.Ic);
        UtcDate = now.ToString("yyyy-MM-dd", Fmt.Ic) + " " + DayName(now.DayOfWeek);
        LocalTime = loc.ToString("HH:mm:ss", Fmt.Ic);
        LocalDate = loc.ToString("dd.MM", Fmt.Ic) + " " + DayName(loc.DayOfWeek);

        // The counter feeds the every-fifth-tick flag passed to TickSatellites.
        _tickCount++;

        // co minutę — obrót dnia/nocy na mapie, czasy wschodów i zachodów
        if (now - _lastMinute >= TimeSpan.FromMinutes(1) || now.Minute != _lastMinute.Minute)
        {
            _lastMinute = now;
            MapTime = now;
            UpdateSunTimes();
            UpdateDxClock();
            // bieżąca godzina UTC dla profilu VOACAP
            if (now.Minute == 0 || CurrentHour != now.Hour)
                CurrentHour = now.Hour;
            // Spot lists are rebuilt at least once a minute even without new spots.
            _spotsDirty = true;
        }

        TickSpots(now);
        TickWsjtx(now);
        TickPsk(now);
        TickSatellites(now, _tickCount % 5 == 0);
        if (_mapDirty)
        {
            // The flag is cleared before the rebuild, so a set made during the rebuild triggers
            // another rebuild on a later tick.
            _mapDirty = false;
            RebuildMapPoints(now);
        }
        TickToast(now);
        TickDalvoBexProcess(now);
    }

    /// <summary>
    /// The default branch covers Sunday.
    /// </summary>
    private static string DayName(DayOfWeek d) => d switch
    {
        DayOfWeek.Monday => Lang.globalText("DayMon", "pon.", "Mon"),
        DayOfWeek.Tuesday => Lang.globalText("DayTue", "wt.", "Tue"),
        DayOfWeek.Wednesday => Lang.globalText("DayWed", "śr.", "Wed"),
        DayOfWeek.Thursday => Lang.globalText("DayThu", "czw.", "Thu"),
        DayOfWeek.Friday => Lang.globalText("DayFri", "pt.", "Fri"),
        DayOfWeek.Saturday => Lang.globalText("DaySat", "sob.", "Sat"),
        _ => Lang.globalText("DaySun", "niedz.", "Sun"),
    };

    private void UpdateSunTimes()
    {
        var now = DateTime.UtcNow;
        if (Home != null)
        {
            DeSun = SunText(Home.Lat, Home.Lon, now);
            // Uses the computer's local clock, not a time zone derived from the locator.
            DeLocalTime = Lang.formatText("MainViewModel", "LocalTimeDe", "{0} local time", DateTime.Now.ToString("HH:mm", Fmt.Ic));
        }
        else
        {
            DeSun = "";
        }
        // The DX sun line is refreshed only while a target exists. Otherwise it keeps its last
        // text.
        if (Target != null)
            DxSun = SunText(Target.Lat, Target.Lon, now);
    }

    private static string SunText(double lat, double lon, DateTime now)
    {
        var (rise, set) = SunCalc.RiseSet(lat, lon, now);
        // When there is neither a rise nor a set, the sun's current elevation decides the text:
        // above the horizon means polar day, otherwise polar night.
        if (rise == null && set == null)
            return SunCalc.ElevationDeg(lat, lon, now) > 0
                ? "☀ " + Lang.getText("MainViewModel", "PolarDay", "polar day")
                : "☾ " + Lang.getText("MainViewModel", "PolarNight", "polar night");
        // A missing rise or set alone is shown as "--:--" while the other time is still printed.
        return $"☀ {rise?.ToString("HH:mm", Fmt.Ic) ?? "--:--"} → {set?.ToString("HH:mm", Fmt.Ic) ?? "--:--"} UTC";
    }

    /// <summary>
    /// Uses absolute values with a hemisphere letter. For example, (-33.867, 151.2) gives "33.87°S
    /// 151.20°E", with two spaces between the parts.
    /// </summary>
    public static string LatLonText(double lat, double lon)
        => $"{Math.Abs(lat).ToString("0.00", Fmt.Ic)}°{(lat >= 0 ? "N" : "S")}  " +
           $"{Math.Abs(lon).ToString("0.00", Fmt.Ic)}°{(lon >= 0 ? "E" : "W")}";

    public bool HasDx => Dx != null;
    public bool HasDxCall => Dx?.Call is { Length: > 0 };
    /// <summary>
    /// True only when a DX is set and its frequency is positive. Zero or negative hides the
    /// frequency.
    /// </summary>
    public bool HasDxFreq => Dx is { FrequencyHz: > 0 };
}
