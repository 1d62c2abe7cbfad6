/*
 * Manages the DX target part of the main view model. A map click, or a spot, decode, PSK report,
 * logbook QSO or DXpedition on the map, is located, turned into a DxTarget and passed to
 * SelectTarget. SelectTarget fills the side-panel texts, sets the worked badge and local time, and
 * starts an async weather request that may later update the clock. The same file loads map options
 * from Settings, keeps the band filter chips, rebuilds map points in layer order, times toasts,
 * and starts, restarts and shuts down services. A 30-second timer refreshes the contest and
 * DXpedition feeds. Redraws are requested through the shared _mapDirty and _spotsDirty flags
 * rather than done directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HamClock.App.Controls;
using HamClock.App.Services;
using HamClock.Core;
using HamClock.Core.Activity;
using HamClock.Core.Dxcc;
using HamClock.Core.Geo;
using HamClock.Core.Infrastructure;
using HamClock.Core.DalvoBex;
using HamClock.Core.Psk;
using HamClock.Core.Satellites;
using HamClock.Core.Propagation;
using HamClock.Core.Spots;
using static HamClock.Core.Bands;

namespace HamClock.App.ViewModels;

/// <summary>
/// Glowny widok: mapa, boczny panel stacji, tabela spotow.
/// </summary>
public sealed partial class MainViewModel
{
    public bool HasDxBadge => DxBadgeText.Length > 0;

    public bool HasDxOperator => DxOperator.Length > 0;

    /// <summary>Wybiera namierzony punkt jako cel DX i przelicza mape (stacja → cel, kat wiazki).</summary>
    public void SelectTarget(DxTarget t)
    {
        // Dx is set first, because RefreshDxWeatherAsync later compares Dx with its own target to
        // drop stale answers.
        Dx = t;
        // The marker label falls back to the locator when there is no callsign, as for plain map
        // clicks.
        Target = new MapMarker(t.Lat, t.Lon, t.Call.Length > 0 ? t.Call : t.Grid);
        // A positive DXCC number wins; otherwise the callsign is looked up by prefix. When neither
        // resolves, _dxEntity is null and the lines below show empty or fallback texts.
        _dxEntity = (t.Dxcc > 0 ? DxccDatabase.Shared.Get(t.Dxcc) : null)
                    ?? (t.Call.Length > 0 ? DxccDatabase.Shared.Lookup(t.Call) : null);

        DxTitle = t.Call.Length > 0 ? t.Call : t.Grid.ToUpperInvariant();
        DxOperator = string.Join(" · ", new[] { t.Name, t.Qth }.Where(s => s.Length > 0));
        DxFlag = _dxEntity?.FlagCode;
        // With an entity, the country name gets "(country centre)" appended when the position is
        // not precise. Without an entity, a precise position shows nothing and an imprecise one
        // shows "approximate position".
        DxCountry = _dxEntity is not null
            ? _dxEntity.DisplayName + (t.Precise ? "" : " (" + CountryCentre + ")")
            : t.Precise ? "" : Lang.getText("MainViewModel", "ApproxPosition", "approximate position");
        DxZones = _dxEntity is not null ? $"CQ {_dxEntity.CqZone} · ITU {_dxEntity.ItuZone} · {_dxEntity.Continent}" : "";
        // A given locator is normalized. Otherwise one is computed from the coordinates with three
        // pairs, giving six characters.
        DxGrid = t.Grid.Length > 0 ? Maidenhead.Normalize(t.Grid) : Maidenhead.FromLatLon(t.Lat, t.Lon, 3);
        DxLatLon = LatLonText(t.Lat, t.Lon);
        // Frequency text is shown only for a positive frequency, so map clicks (0 Hz) leave it
        // empty.
        DxFreq = t.FrequencyHz > 0 ? Fmt.Khz(t.FrequencyHz) + " kHz " + t.Mode : "";

        // Without a home station, distance and bearing cannot be computed and are blanked.
        var home = Home;
        if (home is not null)
        {
            var dist = Maidenhead.DistanceKm(home.Lat, home.Lon, t.Lat, t.Lon);
            var sp = Maidenhead.BearingDeg(home.Lat, home.Lon, t.Lat, t.Lon);
            // Long-path distance is the constant minus the short path; a short path of 8000 km
            // gives a long path of about 32030 km.
            DxDistance = "SP " + Fmt.Distance(dist, Settings.Miles) + " · LP " + Fmt.Distance(40030.173592041145 - dist, Settings.Miles);
            // Long-path bearing is the opposite direction, wrapped into 0–359: a short path of
            // 350° gives (350+180)%360 = 170°.
            DxBearing = string.Create(Fmt.Ic, $"SP {sp:0}° · LP {(sp + 180) % 360:0}°");
        }
        else { DxDistance = DxBearing = ""; }

        // "Czy juz mam?"
        var worked = t.Call.Length > 0 && _logIndex.Count > 0
            ? _logIndex.StatusOf(t.Call, NameOf(t.FrequencyHz), SpotModes.Classify(t.Mode), _dxEntity?.Number ?? 0) : 0;
        (DxBadgeText, DxBadgeBackground, DxBadgeForeground) = Fmt.Badge(worked);
        DxBadgeTip = Fmt.BadgeTip(worked);

        // The previous target's weather is cleared, so the clock falls back to the country offset
        // or longitude until new weather arrives.
        _dxWeatherNow = null;
        DxWeatherIcon = DxWeather = "";
        DxSun = SunText(t.Lat, t.Lon, DateTime.UtcNow);
        // Runs after Dx and _dxEntity are set, because UpdateDxClock reads both.
        UpdateDxClock();

        // These are computed properties, so change notifications are raised by hand for the
        // bindings.
        OnPropertyChanged(nameof(HasDx));
        OnPropertyChanged(nameof(HasDxCall));
        OnPropertyChanged(nameof(HasDxFreq));
        OnPropertyChanged(nameof(HasDxBadge));
        // Fire-and-forget: the task is discarded, and its own catch blocks handle cancellation and
        // errors.
        _ = RefreshDxWeatherAsync(t);
        // The propagation request is repeated because the path to the target has changed.
        RequestVoacap();
    }

    /// <summary>
    /// Fetches weather for the target using the view model's lifetime token, so Shutdown cancels it
    /// silently.
    /// </summary>
    private async Task RefreshDxWeatherAsync(DxTarget t)
    {
        try
        {
            var w = await _weather.GetAsync(t.Lat, t.Lon, _life.Token);
            // The result is dropped if it is null or the user has picked another target while the
            // request was running.
            if (w is null || Dx != t) return;
            _dxWeatherNow = w;
            DxWeather = Lang.formatText("MainViewModel", "WeatherDx", "{0} °C · {1} · wind {2} km/h", w.TemperatureC.ToString("0", Fmt.Ic), w.Description, w.WindKmh.ToString("0", Fmt.Ic));
            DxWeatherIcon = w.Icon;
            // The clock is recomputed so local time switches from the estimate to the weather's
            // time zone.
            UpdateDxClock();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log.AddException(e, "pogoda DX"); }
    }

    /// <summary>Lokalny czas celu DX: z pogody DX (pole tz) gdy jest, inaczej z przesuniecia kraju albo z dlugosci geograficznej.</summary>
    private void UpdateDxClock()
    {
        var t = Dx;
        // With no target the local time is empty.
        if (t is null) { DxLocalTime = ""; return; }
        var now = DateTime.UtcNow;
        var w = _dxWeatherNow;
        if (w is not null)
        {
            // Weather carries its own local time; the zone name is appended only when present.
            DxLocalTime = w.LocalTime(now).ToString("HH:mm", Fmt.Ic) + (w.TimeZone.Length > 0 ? " (" + w.TimeZone + ")" : "");
            return;
        }
        // Uses the country's UTC offset when it is finite; otherwise it rounds longitude/15.
        // Longitude 139.7 gives 9.31, so UTC+9; longitude −73.9 gives −4.93, so UTC−5.
        var hours = _dxEntity is { } e && double.IsFinite(e.UtcOffsetHours) ? e.UtcOffsetHours : Math.Round(t.Lon / 15);
        // Negative offsets use a typographic minus; the absolute value is formatted with "0.#", so
        // 5.5 gives "5.5" and 9 gives "9".
        var sign = hours >= 0 ? "+" : "−";
        DxLocalTime = now.AddHours(hours).ToString("HH:mm", Fmt.Ic) + " (" + Lang.formatText("MainViewModel", "LocalTimeApprox", "UTC{0}, approximate", sign + Math.Abs(hours).ToString("0.#", Fmt.Ic)) + ")";
    }

    public static string CountryCentre => Lang.getText("MainViewModel", "CountryCentre", "country centre");

    /// <summary>
    /// Klik w mape: cel DX w poklikanym punkcie, z 6-znakowym locatorem.
    /// </summary>
    [RelayCommand]
    private void MapClick(GeoPoint p)
    {
        // Three pairs give a six-character locator for the clicked point.
        var g = Maidenhead.FromLatLon(p.Lat, p.Lon, 3);
        // No callsign and frequency 0; the position is marked precise because it is exactly where
        // the user clicked.
        SelectTarget(new DxTarget("", p.Lat, p.Lon, g, 0, "", "map", true, "", "", 0));
    }

    [RelayCommand]
    private void MapPointClick(MapPoint p)
    {
        // Null means the payload could not be located, and the click is then ignored.
        var t = TargetFromPayload(p.Payload, p);
        if (t is not null) SelectTarget(t);
    }

    [RelayCommand]
    private async Task MapPointDoubleClick(MapPoint p)
    {
        var t = TargetFromPayload(p.Payload, p);
        if (t is null) return;
        SelectTarget(t);
        // A decode is answered as a reply; any other target is tuned and logged.
        if (p.Payload is DecodeRow dr) await ReplyToDecodeAsync(dr);
        else await TuneAndLogAsync(t);
    }

    /// <summary>Cel DX z tego, co niesie punkt mapy, rozpoznany po typie; inaczej sam punkt.</summary>
    private DxTarget? TargetFromPayload(object? payload, MapPoint p) => payload switch
    {
        SpotRow row => TargetFromSpot(row.Spot),
        Core.Spots.Spot s => TargetFromSpot(s),
        DecodeRow dr => TargetFromDecode(dr),
        PskSpot k => TargetFromCallGrid(k.OtherCall, k.OtherGrid, k.FrequencyHz, k.Mode, "PSKReporter"),
        LoggedQso q => TargetFromCallGrid(q.Call, q.TheirGrid, q.FrequencyHz, q.Mode, "logbook"),
        DxpeditionRow e => TargetFromCallGrid(e.Call, null, 0, "", "dxpedition"),
        _ => new DxTarget(p.Title, p.Lat, p.Lon, Maidenhead.FromLatLon(p.Lat, p.Lon, 3), 0, "", "map", true, "", "", 0),
    };

    /// <summary>
    /// Pozycja stacji: ze wspolrzednych, z locatora, z pamieci locatorow albo ze srodka kraju DXCC.
    /// </summary>
    public bool TryLocate(string call, string grid, double? lat, double? lon, out double la, out double lo, out string g, out bool precise)
    {
        // Wspolrzedne dane wprost maja pierwszenstwo przed locatorem.
        if (lat is { } wLat && lon is { } wLon && Math.Abs(wLat) <= 90 && Math.Abs(wLon) <= 180 && (wLat != 0 || wLon != 0))
        {
            (la, lo) = (wLat, wLon);
            // Explicit coordinates are converted to a six-character locator so the panel always
            // has a grid.
            g = Maidenhead.FromLatLon(wLat, wLon, 3);
            precise = true;
            return true;
        }
        // Second choice: the station's own locator, whose centre gives the position.
        if (Maidenhead.TryToLatLon(grid, out la, out lo))
        {
            g = grid.Trim();
            precise = g.Length >= 4;   // 2-znakowy grid = punkt srodka pola - przyblizony jak kraj DXCC
            return true;
        }
        // Third choice: a locator remembered for this callsign.
        if (call.Length > 0 && LookupGridCache(call) is { } cachedGrid && Maidenhead.TryToLatLon(cachedGrid, out la, out lo))
        {
            g = cachedGrid;
            precise = true;  // locator z pamieci podrecznej - dokladny
            return true;
        }
        // Last choice: the centre of the callsign's DXCC entity, with a four-character grid.
        var e = call.Length > 0 ? DxccDatabase.Shared.Lookup(call) : null;
        if (e is { HasLocation: true })
        {
            (la, lo, g, precise) = (e.Lat, e.Lon, Maidenhead.FromLatLon(e.Lat, e.Lon, 2), false);  // srodek kraju DXCC - przyblizony
            return true;
        }
        (la, lo, g, precise) = (0, 0, "", false);
        // On failure all outputs are zero or empty, and the callers turn false into a null target.
        return false;
    }

    private DxTarget? TargetFromSpot(Core.Spots.Spot s)
    {
        // The spot's own coordinates are tried before its locator, the cache and the DXCC centre.
        if (!TryLocate(s.Activator, s.Grid, s.Latitude, s.Longitude, out var lat, out var lon, out var grid, out var precise)) return null;
        return new DxTarget(s.Activator, lat, lon, grid, s.FrequencyHz, s.Mode, s.Program, precise, "", "", 0);
    }

    private DxTarget? TargetFromCallGrid(string call, string? grid, long hz, string mode, string source)
    {
        // No coordinates are passed, so only the locator, cached locator and DXCC fallbacks apply.
        if (!TryLocate(call, grid!, null, null, out var lat, out var lon, out var g, out var precise)) return null;
        return new DxTarget(call, lat, lon, g, hz, mode, source, precise, "", "", 0);
    }

    [RelayCommand]
    private void ClearTarget()
    {
        // Clearing the target also re-requests propagation, now without a DX path.
        Dx = null;
        Target = null;
        DxTitle = DxOperator = "";
        OnPropertyChanged(nameof(HasDx));
        OnPropertyChanged(nameof(HasDxCall));
        OnPropertyChanged(nameof(HasDxFreq));
        RequestVoacap();
    }

    /// <summary>Etykieta warstwy QSO wg trybu mapy QSO.</summary>
    public string QsoLayerLabel => QsoMapMode == 0
        ? Lang.getText("MainWindow", "LayerQso48", "QSO 48 h")
        : "QSO " + QsoModeCounts[Math.Clamp(QsoMapMode, 0, 3)];

    public bool IsFlat => MapView == MapViewKind.Flat;
    public bool IsAzimuthal => MapView == MapViewKind.Azimuthal;
    public bool IsGlobe => MapView == MapViewKind.Globe;

    /// <summary>
    /// Assigns the backing fields directly rather than going through the properties.
    /// </summary>
    private void LoadMapOptions()
    {
        _mapView = Settings.MapView;
        // A missing or unknown style name, matched without regard to case, falls back to Radio.
        _mapStyle = Enum.TryParse<WorldMapStyleKind>(Settings.MapStyle, true, out var st) ? st : WorldMapStyleKind.Radio;
        // The style index mirrors the enum's numeric value.
        _mapStyleIndex = (int)_mapStyle;
        _showGrid = Settings.MapGrid;
        _showNight = Settings.MapNight;
        _showPaths = Settings.MapPaths;
        _showLabels = Settings.MapLabels;
        _showSatellites = Settings.MapSatellites;
        _showMoon = Settings.MapMoon;
        _showCountries = Settings.MapCountries;
        _globeRotate = Settings.GlobeRotate;
        _layerDx = Settings.LayerDx;
        _layerActivations = Settings.LayerActivations;
        _layerWsjtx = Settings.LayerWsjtx;
        _layerPsk = Settings.LayerPsk;
        _layerQso = Settings.LayerQso;
        _qsoMapMode = Settings.QsoMapMode;
        _layerDxpeditions = Settings.LayerDxpeditions;
    }

    /// <summary>Zmiana warstwy/opcji mapy: zapis + przerysowanie.</summary>
    private void LayerChanged(Action save) { save(); _mapDirty = true; }

    [RelayCommand]
    private void SetMapView(string kind)
    {
        // An unrecognized view name leaves the current view unchanged.
        if (Enum.TryParse<MapViewKind>(kind, true, out var k))
            MapView = k;
    }

    /// <summary>Chipy bandow: kazdy chip przelacza sie osobno, stan z ustawien.</summary>
    private void BuildBandChips()
    {
        // The filter is stored as semicolon-separated band names; " 20m;;40m " yields {20m, 40m},
        // compared without regard to case.
        var on = Settings.BandFilter.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var name in FilterNames)
        {
            var b = Bands.Get(name);
            var chip = new BandChip(name, Color.Parse(b.Color), on.Contains(name));
            // Any property change on a chip re-saves the filter and marks the spots and map for
            // redraw.
            chip.PropertyChanged += (_, _) => BandFilterChanged();
            BandChips.Add(chip);
        }
        // With no chip on, every band counts as shown; the field is set directly here.
        _allBands = !BandChips.Any(c => c.IsOn);
    }

    private void BandFilterChanged()
    {
        // _bandUpdating stops this method from running again while AllBands is being set, in case
        // that change touches the chips.
        if (_bandUpdating) return;
        Settings.BandFilter = string.Join(";", BandChips.Where(c => c.IsOn).Select(c => c.Name));
        _bandUpdating = true;
        AllBands = !BandChips.Any(c => c.IsOn);
        _bandUpdating = false;
        _spotsDirty = true;
        _mapDirty = true;
    }

    public bool BandVisible(long hz)
    {
        // With all bands shown, even frequencies outside any known band pass.
        if (AllBands) return true;
        var band = NameOf(hz);
        // When filtering, a frequency that maps to no band is hidden.
        if (band.Length == 0) return false;
        foreach (var chip in BandChips)
            if (chip.IsOn && chip.Name == band) return true;
        return false;
    }

    private void RebuildMapPoints(DateTime now)
    {
        // Kolejnosc warstw: pozniej dodane leza nad wczesniejszymi.
        var newMap = new List<MapPoint>(MaxDecodes);
        // One counter runs across all layers, so each point gets a higher order than every point
        // added before it; the DX layer ends on top.
        var order = 0L;
        if (LayerQso) AddQsoPoints(newMap, ref order);
        if (LayerDxpeditions) AddDxpeditionPoints(newMap, now, ref order);
        if (LayerPsk) AddPskPoints(newMap, now, ref order);
        if (LayerWsjtx) AddWsjtxPoints(newMap, now, ref order);
        if (LayerActivations) AddActivationPoints(newMap, now, ref order);
        if (LayerDx) AddDxPoints(newMap, now, ref order);
        // The whole list is replaced at once instead of being changed in place.
        MapPoints = newMap;
    }

    public void ShowToast(string text, int seconds = 6)
    {
        Toast = text;
        HasToast = true;
        // The expiry time is read by TickToast, which hides the toast once it has passed.
        _toastUntil = DateTime.UtcNow.AddSeconds(seconds);
    }

    private void TickToast(DateTime now)
    {
        if (HasToast && now >= _toastUntil) HasToast = false;
    }

    /// <summary>
    /// Services start in this order inside one try, so an exception is logged and the steps after
    /// it are skipped.
    /// </summary>
    private async Task StartServicesAsync()
    {
        try
        {
            await StartDalvoBexAsync();
            await StartWsjtxAsync();
            StartSpots();
            await StartPskAsync();
            StartSolar();
            StartVoacap();
            StartFeeds();
            StartSatellites();
        }
        catch (Exception e)
        {
            Log.AddException(e, "Start usług");
        }
    }

    /// <summary>Restart uslug po zmianie konfiguracji.</summary>
    public async Task RestartAsync()
    {
        try
        {
            // Station data is re-read before the services restart.
            InitStation();
            // DalvoBex is stopped and started again; the other services are started or restarted
            // through their own calls.
            await StopDalvoBexAsync();
            await StartDalvoBexAsync();
            await StartWsjtxAsync();
            await RestartClustersAsync();
            RestartTcpLink();
            await StartPskAsync();
            RequestVoacap();
            _spotsDirty = true;
            _mapDirty = true;
        }
        catch (Exception e)
        {
            Log.AddException(e, "Restart usług");
        }
    }

    /// <summary>Zamykanie: timery, polaczenia, zapis ustawien, zatrzymanie uslug.</summary>
    public void Shutdown()
    {
        // The _shutdown flag makes repeated calls do nothing.
        if (_shutdown) return;
        _shutdown = true;
        try
        {
            // Cancelling the lifetime token first ends pending weather and feed requests.
            _life.Cancel();
            _tick.Stop();
            _tcp?.Dispose();
            Settings.Save();
            // Waits at most 3 seconds for the four stops together; if they have not finished,
            // WaitAll returns false and shutdown goes on.
            Task.WaitAll(new List<Task> { StopClustersAsync(), _wsjtx.StopAsync(), _psk.StopAsync(), StopDalvoBexAsync() }.ToArray(), TimeSpan.FromSeconds(3));
            _voacap.Dispose();
        }
        catch (Exception e)
        {
            Log.AddException(e, "Zamykanie");
        }
    }

    // --- Kanaly: kalendarz zawodow + DXpedycje NG3K ---
    private static string ContestsTitle => Lang.getText("Feeds", "Contests", "CONTESTS");
    private static string DxpeditionsTitle => Lang.getText("Feeds", "Dxpeditions", "DXPEDITIONS");
    public string NewsTitle => "◆ " + DxpeditionsTitle + " · NG3K";
    private static string SatellitesTitle => Lang.getText("Feeds", "Satellites", "SATELLITES");

    private void StartFeeds()
    {
        // Every 30 seconds at background priority, a tick starts FeedsTickAsync without awaiting
        // it.
        _feedTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
            (_, _) => { _ = FeedsTickAsync(); });
        _feedTimer.Start();
        // The first refresh runs immediately instead of waiting for the first tick.
        _ = FeedsTickAsync();
    }

    private async Task FeedsTickAsync()
    {
        // _feedsBusy skips a tick while the previous run is still fetching, so runs never overlap.
        if (_feedsBusy) return;
        _feedsBusy = true;
        try
        {
            var now = DateTime.UtcNow;
            if (now >= _nextContests)
            {
                // The next attempt is set three hours ahead before the fetch; a failed fetch
                // shortens this to 10 minutes.
                _nextContests = now.AddHours(3);
                var rss = await Feeds.FetchRssAsync("https://www.contestcalendar.com/calendar.rss", "contests.xml",
                    TimeSpan.FromDays(3), _life.Token);
                if (rss is not null) _contestList = Feeds.ParseContests(rss, now).ToList();
                else _nextContests = now.AddMinutes(10); // ponowna proba za 10 min
            }
            if (now >= _nextDxped)
            {
                _nextDxped = now.AddHours(3);
                var rss = await Feeds.FetchRssAsync("https://www.ng3k.com/adxo.xml", "adxo.xml",
                    TimeSpan.FromDays(3), _life.Token);
                if (rss is not null) _dxpeditions = Feeds.ParseDxpeditions(rss).ToList();
                else _nextDxped = now.AddMinutes(10);
                // The map is marked dirty whether or not the fetch succeeded.
                _mapDirty = true; // przerysuj znaczniki DXpedycji
            }
            // Rows are rebuilt on every tick, even without new data, so live and active states
            // follow the clock.
            RebuildContestRows(now);
            RebuildDxpeditionRows(now);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log.AddException(e, "Kanały"); }
        finally { _feedsBusy = false; }
    }

    /// <summary>
    /// Cuts to max characters including the ellipsis: "Contest Weekend" with max 10 becomes
    /// "Contest W…".
    /// </summary>
    private static string Shorten(string s, int max) => s.Length > max ? s[..(max - 1)].TrimEnd() + "…" : s;

    private void RebuildContestRows(DateTime now)
    {
        // Finished contests are dropped and at most the first 30 remaining are kept, in list
        // order.
        var rows = _contestList.Where(c => !c.IsOver(now)).Take(30).Select(c => new ContestRow(c, now)).ToList();
        Replace(Contests, rows);
        var live = rows.Count(r => r.IsLive);
        ContestsHeader = ContestsTitle + (live > 0 ? " · " + Lang.formatText("Feeds", "ContestsLive", "{0} LIVE", live) : "");
    }

    private void RebuildDxpeditionRows(DateTime now)
    {
        var db = DxccDatabase.Shared;
        var idx = _logIndex;
        // Keeps DXpeditions that are active or soon to start, puts active ones first, then sorts
        // by start time.
        var rows = _dxpeditions
            .Where(d => d.IsActive(now) || d.IsSoon(now, 10))
            .OrderByDescending(d => d.IsActive(now)).ThenBy(d => d.StartUtc)
            .Select(d =>
            {
                var entity = db.Lookup(d.Call);
                // With an empty log or an unknown entity the status is 0; otherwise the entity is
                // Worked or NewDxcc.
                var worked = idx.Count > 0 && entity is not null
                    ? (idx.IsWorkedDxcc(entity.Number) ? WorkedStatus.Worked : WorkedStatus.NewDxcc) : 0;
                return new DxpeditionRow(d, now, entity, worked);
            }).ToList();
        Replace(Dxpeditions, rows);

        DxpedHeader = DxpeditionsTitle + " · " + Lang.formatText("Feeds", "DxpedActive", "{0} active", rows.Count(r => r.IsActive));
        // The ticker changes only when some DXpeditions are loaded; otherwise the previous text
        // stays.
        if (_dxpeditions.Count > 0)
            NewsTicker = string.Join("     ◆     ", rows.Take(20)
                .Select(r => (r.HasBadge ? r.BadgeText + " " : "") + r.Call + " " + r.Entity + " · " + r.When
                             + (string.IsNullOrEmpty(r.Qsl) ? "" : " · QSL: " + r.Qsl)));
    }

    private void AddDxpeditionPoints(List<MapPoint> list, DateTime now, ref long order)
    {
        var db = DxccDatabase.Shared;
        // Only active rows are drawn, each at its entity's centre; entities without a location are
        // skipped.
        foreach (var d in Dxpeditions.Where(d => d.IsActive))
        {
            var entity = db.Lookup(d.Call);
            if (entity is not { HasLocation: true }) continue;
            var nd = d.HasBadge; // złoty znacznik, obwódka = nowe DXCC
            // Bright gold marks a new DXCC entity and a duller gold the others; a new entity also
            // gets a ring.
            list.Add(new MapPoint(entity.Lat, entity.Lon, Color.Parse(nd ? "#FFD84D" : "#C9A94A"), MapPointKind.Dxpedition)
            {
                Label = d.Call, Title = d.Call, Chip = Lang.getText("Feeds", "DxpedChip", "DXpedition"),
                Line2 = entity.DisplayName + " · " + d.When,
                Line3 = string.IsNullOrEmpty(d.Qsl) ? d.Info : "QSL: " + d.Qsl,
                Ring = nd ? WorldMapColors.NewDxcc : null, AlwaysLabel = true, Size = 1.1, Payload = d, Order = order++,
            });
        }
    }

    /// <summary>Norad celu śledzenia: wskazany na liście/mapie, inaczej wybrany w oknie Rig And Log.</summary>
    private int FocusSat => SelectedSat is { } s ? s.Satellite.Norad : _ral?.SatNorad ?? 0;

    /// <summary>Czy satelita jest wskazany na liście lub mapie.</summary>
    public bool HasSelectedSat => SelectedSat is not null;

    public string SatFocusText
    {
        get
        {
            // A satellite picked in the list or on the map wins over the one chosen in the Rig and
            // Log window.
            if (SelectedSat is { } pick) return Lang.formatText("Feeds", "SatFocusPicked", "◎ {0} - picked (list / map). ✕ = back to the satellite from Rig and Log", pick.Satellite.DisplayName);
            // Falls back to the Rig and Log satellite only when its number is positive and found;
            // otherwise it shows the hint text.
            return _ral?.SatNorad is { } n && n > 0 && _satellites.Get(n) is { } s
                ? Lang.formatText("Feeds", "SatFocusRal", "◎ ★ {0} - the satellite chosen in the Rig and Log RIG window. Click another one in the list or on the map.", s.DisplayName)
                : Lang.getText("Feeds", "SatFocusNone", "Click a satellite in the list or on the map - footprint, drop line and details.");
        }
    }

    /// <summary>Zmiana wyboru satelity na liście.</summary>
    public event Action? SatSelectionChanged;

    /// <summary>Prośba o okno szczegółów satelity.</summary>
    public event Action? SatDetailsRequested;

    /// <summary>
    /// Który satelita ma być śledzony: wybrany w liście/na mapie wygrywa z tym z Rig And Log.
    /// </summary>
    public int SatToShow => FocusSat;
}
