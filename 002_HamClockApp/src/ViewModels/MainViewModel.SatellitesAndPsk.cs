/*
 * Drives the satellite and PSK panels and the Rig and Log status. A background start loads TLE
 * data. A tick then builds map markers with trails and a sorted row list, and computes pass times
 * on a worker every five minutes. PSK spots are re-read from the service's buffer when a spot has
 * set a dirty flag, or at the top of each minute. They are split into two lists and turned into
 * map points for the chosen direction. The Rig and Log config is loaded from a mirror directory
 * chosen by the TCP endpoint. Background results reach `_passes` and bound properties only through
 * `Dispatcher.UIThread.Post`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HamClock.App.Controls;
using HamClock.App.Services;
using HamClock.Core.Geo;
using HamClock.Core.Infrastructure;
using HamClock.Core.Psk;
using HamClock.Core.Satellites;

namespace HamClock.App.ViewModels;

/// <summary>
/// All state that the UI of the classic clock layout binds to.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private void SelectSat(MapSat? s)
    {
        // Rows are matched by NORAD number because map markers are separate `MapSat` objects. If
        // no row matches, the current selection is left as it is.
        if (s is null) return;
        SatRow? row = SatRows.FirstOrDefault(r => r.Satellite.Norad == s.Norad);
        if (row is not null) SelectedSat = row;
    }

    [RelayCommand]
    private void ClearSat() => SelectedSat = null;

    [RelayCommand]
    private void SatDetails(MapSat? s)
    {
        // The selection is made first so that a handler of `SatDetailsRequested` sees the new
        // satellite.
        SelectSat(s);
        SatDetailsRequested?.Invoke();
    }

    public SatelliteViewModel CreateSatelliteViewModel()
    {
        List<Satellite> tracked = TrackedSatellites().ToList();
        // The initial selection falls back from the list selection to the Rig and Log satellite,
        // and then to 0 when neither is set.
        int selected = SelectedSat?.Satellite.Norad ?? _ral?.SatNorad ?? 0;
        return new SatelliteViewModel(tracked, _observer, selected, _ral?.SatNorad ?? 0);
    }

    private void StartSatellites()
    {
        // The directory is set before the worker starts, so that `LoadFromDalvoBex` sees it.
        _satellites.DalvoBexSatDir = _ral?.SatDir;
        _ = Task.Run(async () =>
        {
            // Cached data is loaded first, then the shared data, and a network refresh runs only
            // if the data is still stale. The full tick is then posted back to the UI thread
            // because it writes bound properties.
            _satellites.LoadCached();
            _satellites.LoadFromDalvoBex(_ral?.SatTleSavedUtc);
            if (_satellites.NeedsRefresh)
                await _satellites.RefreshAsync(_life.Token);
            Dispatcher.UIThread.Post(() => TickSatellites(DateTime.UtcNow, true));
        });
    }

    private IEnumerable<Satellite> TrackedSatellites()
    {
        // Entries are split on semicolons, commas or spaces. Non-numeric and non-positive entries
        // become 0 and are dropped, so "25544; abc,-3 43017" gives [25544, 43017].
        List<int> norads = Settings.SatTracked
            .Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out int n) ? n : 0)
            .Where(n => n > 0)
            .ToList();
        // With nothing configured, the satellites that have transponders are used, or the service
        // default list if none have them.
        if (norads.Count == 0)
        {
            IReadOnlyList<int> withTransponders = _satellites.TransponderSatellites;
            norads = withTransponders.Count > 0 ? withTransponders.ToList() : SatelliteService.DefaultTracked.ToList();
        }

        // The Rig and Log satellite is put at the front unless it is already in the list.
        if (_ral?.SatNorad is int ralSat && ralSat > 0 && !norads.Contains(ralSat))
            norads.Insert(0, ralSat);

        // This is a lazy iterator, so each enumeration re-reads the settings. NORAD numbers with
        // no loaded satellite are skipped, so the result can be shorter than the list.
        foreach (int norad in norads)
        {
            Satellite? sat = _satellites.Get(norad);
            if (sat is not null) yield return sat;
        }
    }

    /// <summary>
    /// Visible, focused and Rig and Log satellites pass whatever the filter setting is.
    /// </summary>
    private bool OnMap(SatPosition p, DateTime now, int focus)
    {
        int norad = p.Satellite.Norad;
        // ISS is always shown
        if (p.Look.Visible || norad == focus || norad == _ral?.SatNorad || norad == 25544)
            return true;

        // Filter 0 shows every satellite and 1 shows only the ones above. Filter 2 allows passes
        // within 1 hour of AOS, 3 within 3 hours, and any other value within 6 hours.
        int filter = Settings.SatMapFilter;
        if (filter == 0) return true;
        if (filter == 1) return false;

        double hours = filter switch
        {
            2 => 1,
            3 => 3,
            _ => 6,
        };
        SatPass? pass = _passes.GetValueOrDefault(norad);
        // A satellite with no predicted pass is hidden. An AOS already in the past gives negative
        // hours and passes the check. With filter 3, an AOS 2.5 h away shows.
        return pass is not null && (pass.Aos - now).TotalHours <= hours;
    }

    private MapSat ToMapSat(SatPosition p, DateTime now, int focus)
    {
        Satellite sat = p.Satellite;
        OrbitClass cls = SatOrbits.ClassOf(sat.Tle);
        List<MapSatPoint> trail;
        // A cached trail is reused while it is younger than `TrailRefresh` and not stamped in the
        // future. The live position is appended so the trail ends at the marker.
        if (cls != OrbitClass.Geo && _trailCache.TryGetValue(sat.Norad, out var cached)
            && now >= cached.Item1 && now - cached.Item1 < TrailRefresh)
        {
            // The cached list is copied so that appending does not grow it tick after tick.
            trail = new List<MapSatPoint>(cached.Item2.Count + 1);
            trail.AddRange(cached.Item2);
            trail.Add(new MapSatPoint(p.Lat, p.Lon, p.AltKm, p.Look.Visible));
        }
        else
        {
            // Geostationary satellites get an empty trail and are never cached.
            trail = BuildTrail(p, now, cls);
            if (cls != OrbitClass.Geo)
                _trailCache[sat.Norad] = (now, trail);
        }

        // A second sub-point 10 s ahead is passed to the marker as its next position.
        SatGeo.SubPoint(sat.Model, now.AddSeconds(10), out double nextLat, out double nextLon, out _);
        return new MapSat(sat.Norad, sat.DisplayName, p.Lat, p.Lon, p.AltKm, p.FootprintDeg, p.Look.Visible, p.Look.ElDeg,
            cls, SatOrbits.KindOf(sat.Norad, cls), trail, nextLat, nextLon, sat.Norad == focus, p.Look.AzDeg,
            sat.Norad == _ral?.SatNorad);
    }

    private List<MapSatPoint> BuildTrail(SatPosition p, DateTime now, OrbitClass cls)
    {
        Satellite sat = p.Satellite;
        var trail = new List<MapSatPoint>(96);
        if (cls != OrbitClass.Geo)
        {
            // The span is in seconds and the step is min(20, span/8). A 90-minute span gives 5400
            // s at 20 s, which is 271 samples. A 2-minute span gives 120 s at 15 s, which is 9
            // samples. The 0.001 slack keeps the t = 0 sample despite floating-point drift.
            double span = SatOrbits.TrailMinutes(sat.Tle) * 60;
            for (double t = -span; t <= 0.001; t += Math.Min(20, span / 8))
            {
                DateTime at = now.AddSeconds(t);
                // With an observer, each point records whether the satellite was above the
                // horizon, and failed looks are dropped. Without an observer every point is marked
                // not visible.
                if (_observer is not null)
                {
                    SatLook look = SatGeo.Look(sat.Model, _observer, at);
                    if (look.Ok)
                        trail.Add(new MapSatPoint(look.SubLatDeg, look.SubLonDeg, look.AltKm, look.ElDeg > 0));
                }
                else if (SatGeo.SubPoint(sat.Model, at, out double lat, out double lon, out double alt))
                {
                    trail.Add(new MapSatPoint(lat, lon, alt, false));
                }
            }
            trail.Add(new MapSatPoint(p.Lat, p.Lon, p.AltKm, p.Look.Visible));
        }
        return trail;
    }

    private void TickSatellites(DateTime now, bool full = true)
    {
        // Until any TLE is loaded, only the loading header is set.
        if (_satellites.All.Count == 0)
        {
            SatHeader = SatellitesTitle + " · " + Lang.getText("Feeds", "TleLoading", "loading TLE…");
            return;
        }

        // A stale dataset is retried only in the first five seconds of each :00 and :30 minute,
        // not on every tick.
        if (_satellites.NeedsRefresh && now.Minute % 30 == 0 && now.Second < 5)
            _ = _satellites.RefreshAsync(_life.Token);

        // The observer is rebuilt only when home moves by more than 1e-6 degrees. Resetting
        // `_nextPasses` forces pass prediction on this same tick.
        if (Home is { } home
            && (_observer is null || Math.Abs(_observer.LatDeg - home.Lat) > 1e-6 || Math.Abs(_observer.LonDeg - home.Lon) > 1e-6))
        {
            _observer = new Observer(home.Lat, home.Lon, 0);
            _nextPasses = DateTime.MinValue;
        }

        List<Satellite> tracked = TrackedSatellites().ToList();
        IReadOnlyList<SatPosition> positions = SatelliteService.Positions(tracked, _observer, now);
        int focus = FocusSat;
        // When satellites are hidden the markers are emptied, but the rows below are still built.
        MapSats = ShowSatellites
            ? positions.Where(p => OnMap(p, now, focus)).Select(p => ToMapSat(p, now, focus)).ToList()
            : new List<MapSat>();
        // A partial tick refreshes markers only.
        if (!full) return;

        // Passes are predicted at most every five minutes on a worker that uses copies of the
        // observer and list. The posted result replaces `_passes` wholesale and runs another full
        // tick. That tick does not predict again because `_nextPasses` is already five minutes
        // ahead.
        if (_observer is not null && now >= _nextPasses)
        {
            _nextPasses = now.AddMinutes(5);
            Observer obs = _observer;
            List<Satellite> list = tracked.ToList();
            _ = Task.Run(() =>
            {
                var res = new Dictionary<int, SatPass>();
                foreach (Satellite sat in list)
                    res[sat.Norad] = SatPasses.Next(sat.Model, obs, DateTime.UtcNow, 5);
                Dispatcher.UIThread.Post(() =>
                {
                    _passes.Clear();
                    foreach (var (norad, pass) in res)
                        _passes[norad] = pass;
                    TickSatellites(DateTime.UtcNow, true);
                });
            });
        }

        var rows = new List<SatRow>();
        // Visible satellites come first, then the earliest AOS. Satellites with no pass sort last
        // through `DateTime.MaxValue`.
        foreach (SatPosition pos in positions
                     .OrderByDescending(p => p.Look.Visible)
                     .ThenBy(p => _passes.GetValueOrDefault(p.Satellite.Norad)?.Aos ?? DateTime.MaxValue))
        {
            SatPass? pass = _passes.GetValueOrDefault(pos.Satellite.Norad);
            if (pos.Look.Visible)
            {
                // LOS is shown only when a known pass has started.
                string los = pass is not null && (pass.InProgress || pass.Aos <= now)
                    ? " · LOS " + pass.Los.ToString("HH:mm", Fmt.Ic) : "";
                rows.Add(new SatRow(pos.Satellite,
                    Lang.formatText("Feeds", "SatVisible", "ABOVE THE HORIZON · az {0}° el {1}°",
                        pos.Look.AzDeg.ToString("0", Fmt.Ic), pos.Look.ElDeg.ToString("0", Fmt.Ic)),
                    $"{pos.AltKm:0} km{los}", true, pos.Satellite.Norad == _ral?.SatNorad));
            }
            else if (pass is not null)
            {
                // Under 60 minutes a countdown is shown, clamped at 0. So 42.4 minutes gives "in
                // 42 min", while 75 minutes shows the AOS clock time in UTC.
                double minutes = (pass.Aos - now).TotalMinutes;
                string aos = minutes < 60
                    ? Lang.formatText("Feeds", "InMinutes", "in {0} min", Math.Max(0, minutes).ToString("0", Fmt.Ic))
                    : pass.Aos.ToString("HH:mm", Fmt.Ic) + " UTC";
                rows.Add(new SatRow(pos.Satellite,
                    $"AOS {aos} · max {pass.MaxElDeg:0}°",
                    $"{pass.AosAzDeg:0}° → {pass.LosAzDeg:0}° · {Fmt.Minutes((int)Math.Round(pass.Duration.TotalMinutes))}",
                    false, pos.Satellite.Norad == _ral?.SatNorad));
            }
            else
            {
                rows.Add(new SatRow(pos.Satellite,
                    Lang.getText("Feeds", "NoPass", "no pass within 48 h (>5°)"),
                    $"{pos.AltKm:0} km", false, pos.Satellite.Norad == _ral?.SatNorad));
            }
        }

        // `Replace` puts new row objects in place, so the selection is found again by NORAD
        // number. The backing field is set directly rather than going through the `SelectedSat`
        // setter.
        int? selected = SelectedSat?.Satellite.Norad;
        Replace(SatRows, rows);
        if (selected is int norad && SelectedSat?.Satellite.Norad != norad)
        {
            SatRow? again = SatRows.FirstOrDefault(r => r.Satellite.Norad == norad);
            if (again is not null)
                SetProperty(ref _selectedSat, again, nameof(SelectedSat));
        }

        int visible = rows.Count(r => r.Visible);
        // The header count covers only rows that are above the horizon.
        SatHeader = SatellitesTitle + (visible > 0 ? " · " + Lang.formatText("Feeds", "SatAbove", "{0} above the horizon", visible) : "");
        OnPropertyChanged(nameof(SatFocusText));
    }

    [RelayCommand]
    private void SetPskDir(string dir) => PskShowHeardMe = dir == "me";

    private async Task StartPskAsync()
    {
        // Handlers are attached once per instance even if this method runs again. `SpotReceived`
        // only sets a flag, and the work happens in `TickPsk`. State changes are posted to the UI
        // thread.
        if (!_pskHooked)
        {
            _pskHooked = true;
            _psk.SpotReceived += _ => _pskDirty = true;
            _psk.StateChanged += () => Dispatcher.UIThread.Post(() => PskStatus = _psk.StatusText);
        }

        // When disabled or offline, the service is stopped and the status shows the disabled text
        // instead of the service's own.
        if (!Settings.PskEnabled || NetPolicy.Offline)
        {
            await _psk.StopAsync();
            PskStatus = Lang.getText("Psk", "Disabled", "PSKReporter disabled in the settings");
            return;
        }

        // Host and port are copied from settings before every start.
        _psk.BrokerHost = Settings.PskHost;
        _psk.BrokerPort = Settings.PskPort;
        await _psk.StartAsync(MyCall);
        PskStatus = _psk.StatusText;
    }

    /// <summary>
    /// 1 Hz tick: the heard-me / I-heard lists, the map snapshot and the summary from the service's
    /// buffer; rebuilt when a spot came in, and once a minute so ages and retention follow the clock.
    /// </summary>
    private void TickPsk(DateTime now)
    {
        // Between spots, the rebuild happens only at second 0, which is enough for ages and
        // retention.
        if (!_pskDirty && now.Second != 0) return;
        _pskDirty = false;
        _pskSnapshot = _psk.Snapshot();
        var me = new List<PskRow>();
        var heard = new List<PskRow>();
        foreach (PskSpot s in _pskSnapshot)
        {
            // Grids are cut to six characters. Distance stays empty without a home location or
            // when the grid does not parse.
            string grid = s.OtherGrid.Length > 6 ? s.OtherGrid[..6] : s.OtherGrid;
            string distance = Home is { } h && Maidenhead.TryToLatLon(grid, out double lat, out double lon)
                ? Fmt.Distance(Maidenhead.DistanceKm(h.Lat, h.Lon, lat, lon), Settings.Miles) : "";
            var row = new PskRow(s, distance, Fmt.Age(s.TimeUtc, now), Core.Dxcc.DxccDatabase.Shared.Lookup(s.OtherCall)?.FlagCode);
            (s.Direction == PskDirection.HeardMe ? me : heard).Add(row);
        }
        Replace(PskHeardMe, me);
        Replace(PskIHeard, heard);
        PskSummary = Lang.formatText("Psk", "Summary", "heard me: {0} · I heard: {1}", me.Count, heard.Count);
        // Flags the map so that points are rebuilt from the new snapshot.
        _mapDirty = true;
    }

    /// <summary>
    /// `order` is a running counter shared with the caller, and each added point takes the next
    /// value.
    /// </summary>
    private void AddPskPoints(List<MapPoint> list, DateTime now, ref long order)
    {
        PskDirection dir = PskShowHeardMe ? PskDirection.HeardMe : PskDirection.IHeard;
        foreach (PskSpot s in _pskSnapshot)
        {
            // Spots from the other direction, on hidden bands, or with unparsable grids are
            // skipped.
            if (s.Direction != dir || !BandVisible(s.FrequencyHz)) continue;
            string grid = s.OtherGrid.Length > 6 ? s.OtherGrid.Substring(0, 6) : s.OtherGrid;
            if (!Maidenhead.TryToLatLon(grid, out double lat, out double lon)) continue;

            // Spots under 10 minutes old are drawn at 0.95 alpha, and older ones at 0.6, so a
            // 12-minute-old spot is dimmed.
            double ageMinutes = (now - s.TimeUtc).TotalMinutes;
            list.Add(new MapPoint(lat, lon, WorldMapColors.ForFrequency(s.FrequencyHz), MapPointKind.Psk)
            {
                Label = s.OtherCall,
                Title = s.OtherCall,
                Chip = s.Band + " " + s.Mode,
                Line2 = dir == PskDirection.HeardMe
                    ? Lang.formatText("Psk", "Hears", "hears {0}", s.SenderCall)
                    : Lang.formatText("Psk", "HeardBy", "heard by {0}", s.ReceiverCall),
                Line3 = $"{s.Snr:+0;-0;0} dB  {s.OtherGrid}  {Fmt.Age(s.TimeUtc, now)}",
                Alpha = ageMinutes < 10 ? 0.95 : 0.6,
                Path = ShowPaths && dir == PskDirection.HeardMe,
                Size = 0.85,
                Payload = s,
                Order = order++,
            });
        }
    }

    public bool HasRigFrequency => RigFrequency.Length > 0;
    private static string RadioPrefix => Lang.getText("DalvoBex", "RadioPrefix", "Radio") + ": ";
    /// <summary>
    /// "14.074" with mode "FT8" gives "status · 14.074 MHz FT8". `TrimEnd` drops the trailing space
    /// when the mode is empty.
    /// </summary>
    public string RigNowText => $"{RigStatus}{(RigFrequency.Length > 0 ? $" · {RigFrequency} MHz {RigModeText}".TrimEnd() : "")}";
    /// <summary>True once an ADIF file was found and parsed (shows the footer bar).</summary>
    public bool HasLogbook => _logIndex.Count > 0;

    private static string? NullIfEmpty(string? s) => s?.Length > 0 ? s : null;

    private void LoadDalvoBexConfig()
    {
        if (!_startupArgsApplied)
        {
            // Applied only once per process (not again when the radio is switched on/off):
            _startupArgsApplied = true;
            // The logbook argument becomes a fixed override, and a connect argument marks the
            // link.
            if (InstanceLink.LogbookArg is { } adif) _logbookOverride = NormalizeLogbook(adif);
            if (InstanceLink.ConnectArg is not null) _ralLinked = true;
        }

        // Cleared first so that a missing endpoint or ini leaves no stale config.
        _ral = null;
        (string host, int port)? ep = DalvoBexTcpLink.EndpointOf(Settings, true);
        if (ep is { } e)
        {
            // The ini and `logBook.csv` are read from the mirror directory for that host and port.
            string dir = DalvoBexTcpLink.MirrorDirFor(e.host, e.port);
            string ini = System.IO.Path.Combine(dir, "DalvoBex.ini");
            if (System.IO.File.Exists(ini))
                _ral = Core.DalvoBex.DalvoBexLocator.LoadShare(ini, System.IO.Path.Combine(dir, "logBook.csv"));
        }

        LoadDalvoBexConfigStatus();
    }

    private static (string file, string? logbook)? SplitConfig(string arg)
    {
        // Expects "file\tlogbook". A blank or invalid first part makes the whole result null, and
        // the logbook is optional.
        string[] parts = arg.Split('\t', StringSplitOptions.TrimEntries);
        string? file = parts.Length > 0 ? NormalizeFile(parts[0]) : null;
        return file is null ? null : (file, parts.Length > 1 ? NormalizeLogbook(parts[1]) : null);
    }

    private static string? NormalizeFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Surrounding whitespace and quotes are stripped, and relative paths resolve against the
        // current directory. Any exception from `GetFullPath` gives null.
        try { return System.IO.Path.GetFullPath(path.Trim().Trim('"')); }
        catch (Exception) { return null; }
    }

    private void LoadDalvoBexConfigStatus()
    {
        RalFound = _ral is not null;
        // Shows the live link's address and status. A hint appears when all four network settings
        // are on but no host is entered; otherwise the link shows as disconnected.
        string link = _tcp is { } t ? $"{t.Address}: {t.Status}"
            : Settings.DalvoBexEnabled && Settings.DalvoBexTcp && Settings.DalvoBexTcpNetwork && Settings.DalvoBexTcpHost.Length == 0
                ? Lang.getText("DalvoBex", "TcpNoHost", "enter the address of the computer with Rig and Log in the settings") : Lang.getText("DalvoBex", "TcpOff", "disconnected");
        if (_ral is null)
        {
            RalStatus = "Rig and Log: " + link + " · " + Lang.getText("DalvoBex", "RalNoData", "no data from Rig and Log yet");
            return;
        }

        // The "state from" stamp, in local time, appears only while disconnected and when the
        // config carries `SavedUtc`.
        RalStatus = $"Rig and Log: {link} · {Lang.formatText("DalvoBex", "RalData", "profile {0} · logbook {1}", _ral.Profile, LogbookDisplayName())}" +
                    (_tcp is { IsConnected: true } || _ral.SavedUtc is not { } utc ? "" : $" · {Lang.formatText("DalvoBex", "RalStateFrom", "state from {0}", utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Fmt.Ic))}");
    }

    private Task StartDalvoBexAsync()
    {
        // Runs synchronously in this order: rig link, logbook, then TCP. The returned task is
        // already complete.
        StartRigLink();
        StartLogbook(EffectiveLogbookPath);
        StartTcpLink();

        return Task.CompletedTask;
    }

    /// <summary>The TCP link to Rig and Log. Null if off.</summary>
    public DalvoBexTcpLink? DalvoBexTcpLink => _tcp;
    /// <summary>The Rig and Log TCP link state has changed.</summary>
    public event Action? TcpStateChanged;
    /// <summary>Bring the clock window to the front.</summary>
    public event Action? ShowRequested;
    /// <summary>Rig and Log data (profile/logbook) reloaded from the ini.</summary>
    public HamClock.Core.DalvoBex.DalvoBexConfig? DalvoBex => _ral;
    /// <summary>Notifies the UI that the Rig and Log config has reloaded (logbook, etc.).</summary>
    public event Action? DalvoBexChanged;
}
