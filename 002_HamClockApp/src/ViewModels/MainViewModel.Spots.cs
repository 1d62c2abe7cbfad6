/*
 * Gathers DX cluster and activation spots and turns them into table rows, map points and VOACAP
 * forecast inputs. Web fetches and telnet traffic fill `_summitSpots` and `_telnetSpots`, and
 * activation spots fill `_activationSpots`; all three are guarded by `_spotLock`, and
 * `_spotsDirty` flags new data. `RebuildSpots` snapshots them, locates each spot and stores the
 * results in `_dxLocated` and `_actLocated`, which the map-point builders read after setting
 * `_mapDirty`. `Replace` and `Reuse` keep existing row objects so bound views hold their state.
 * The VOACAP part seeds the controls from settings and then from the Rig and Log data, and
 * debounces recomputation.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HamClock.App.Controls;
using HamClock.Core.Dxcc;
using HamClock.Core.Geo;
using HamClock.Core.Infrastructure;
using HamClock.Core.Propagation;
using HamClock.Core.DalvoBex;
using HamClock.Core.Spots;

namespace HamClock.App.ViewModels;

/// <summary>
/// View model of the main window.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Fetches the DX Summit spots over the web and stores them for the next table rebuild. While no
    /// cluster is connected, the status line shows the number of spots received.</summary>
    private async Task FetchSummitAsync()
    {
        // Stays true for the whole fetch; the finally clears it on success, early return,
        // cancellation or error alike.
        _fetchingSummit = true;
        try
        {
            var r = await _spotHttp.FetchAsync(SpotSourceKind.DxSummit, _life.Token);
            // On error the previous DX Summit list is kept and nothing is marked dirty.
            if (r.Error != null) return;
            // Swapped under `_spotLock` because `RebuildSpots` reads this list under the same
            // lock.
            lock (_spotLock)
                _summitSpots = r.Spots.ToList();
            _spotsDirty = true;
            // Posted to the UI thread so the bound status is always set there; a connected telnet
            // cluster owns the status line instead.
            if (!_clusters.Any(c => c.State == DxClusterState.Connected))
                Dispatcher.UIThread.Post(() => ClusterStatus = "● DX Summit (WWW) · "
                    + Lang.formatText("Spots", "DxSummitCount", "{0} spots", new object[] { r.Spots.Count }));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.AddException(ex, "DX Summit"); }
        finally { _fetchingSummit = false; }
    }

    /// <summary>Whether the spot's mode passes the CW / phone / data filter; unknown modes always do.</summary>
    private bool ModeVisible(string mode) => SpotModes.Classify(mode) switch
    {
        SpotModeClass.Cw => ModeCw,
        SpotModeClass.Phone or SpotModeClass.Fm => ModePhone,
        SpotModeClass.Data => ModeData,
        _ => true
    };

    /// <summary>Drops expired spots, locates the rest and rebuilds the cluster and activation tables.</summary>
    private void RebuildSpots(DateTime now)
    {
        // Example: `SpotMaxAgeMin` 30 and `now` 12:00 give a limit of 11:30, so spots timed before
        // 11:30 are dropped.
        var limit = now.AddMinutes(-Settings.SpotMaxAgeMin);
        List<Spot> dx, act;
        lock (_spotLock)
        {
            // Expired telnet spots are removed from the stored list, while DX Summit spots are
            // only filtered in the copy, so that list stays whole until the next fetch replaces
            // it.
            _telnetSpots.RemoveAll(x => x.TimeUtc < limit);
            // Snapshots are taken inside the lock so that all later work runs on private lists
            // outside it.
            dx = [.. _telnetSpots, .. _summitSpots.Where(x => x.TimeUtc >= limit)];
            act = _activationSpots.ToList();
        }

        var merged = SpotMerger.Merge(dx);
        var db = DxccDatabase.Shared;
        var miles = Settings.Miles;
        // Read once so every spot in this pass uses the same log index even if the field is
        // replaced meanwhile.
        var log = _logIndex;

        var located = new List<LocatedSpot>(merged.Count);
        // QRT spots are left out here, so `located` holds every remaining spot before any band,
        // mode or search filter.
        foreach (var spot in merged)
            if (!spot.IsQrt) located.Add(Locate(spot, db, log, miles, now));
        // Unfiltered on purpose: `AddDxPoints` applies the band, mode and new-only filters itself
        // but not the text search.
        _dxLocated = located;

        var activations = new List<LocatedSpot>(act.Count);
        // Newest first, so the 150-row cap in `ProgramRows` keeps the most recent activations.
        foreach (var spot in act.OrderByDescending(x => x.TimeUtc))
            if (!spot.IsQrt) activations.Add(Locate(WithLake(spot), db, log, miles, now));
        _actLocated = activations;

        // Upper-cased once; callsigns are compared ordinally, so they match only through this
        // upper-casing, while country and comments ignore case.
        var search = ClusterSearch.Trim().ToUpperInvariant();
        var rows = located
            .Where(l => BandVisible(l.Spot.FrequencyHz) && ModeVisible(l.Spot.Mode))
            .Where(l => !OnlyNew || l.Row.Status is WorkedStatus.NewDxcc or WorkedStatus.NewBand or WorkedStatus.NewMode)
            .Where(l => search.Length == 0
                || l.Spot.Activator.Contains(search, StringComparison.Ordinal)
                || l.Row.Country.Contains(search, StringComparison.OrdinalIgnoreCase)
                || l.Spot.Comments.Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(l => l.Spot.TimeUtc)
            .Take(MaxClusterRows)
            .Select(l => l.Row)
            .ToList();

        // The selection is remembered by spot key and re-pointed to the row with the same key
        // after the rebuild; if that spot is gone, the selection field is left as it was.
        var selectedKey = SelectedSpot?.Spot.Key;
        Replace(ClusterRows, Reuse(ClusterRows, rows));
        if (selectedKey != null && ClusterRows.FirstOrDefault(r => r.Spot.Key == selectedKey) is { } again)
            SetProperty(ref _selectedSpot, again, nameof(SelectedSpot));
        // Visible rows over all located spots, for example "25/140"; the left number is capped by
        // `MaxClusterRows`.
        ClusterCount = $"{rows.Count}/{located.Count}";

        // Activation tables filter by band only, not by mode, the new-only switch or the search
        // text.
        List<SpotRow> ProgramRows(string program) => activations
            .Where(l => l.Spot.Program == program && BandVisible(l.Spot.FrequencyHz))
            .Select(l => l.Row)
            .Take(150)
            .ToList();

        Replace(PotaRows, Reuse(PotaRows, ProgramRows("POTA")));
        Replace(SotaRows, Reuse(SotaRows, ProgramRows("SOTA")));
        Replace(WwffRows, Reuse(WwffRows, ProgramRows("WWFF")));
        Replace(LlotaRows, Reuse(LlotaRows, ProgramRows("LLOTA")));
        ActivationsHeader = $"POTA {PotaRows.Count} · SOTA {SotaRows.Count} · WWFF {WwffRows.Count} · LLOTA {LlotaRows.Count}";
        // The map redraw is only flagged; the point lists are built from `_dxLocated` and
        // `_actLocated`.
        _mapDirty = true;
    }

    /// <summary>Builds the table row and map position of one spot: DXCC entity, worked status from the log,
    /// distance and bearing from home.</summary>
    private LocatedSpot Locate(Spot s, DxccDatabase db, LogbookIndex idx, bool miles, DateTime now)
    {
        var entity = db.Lookup(s.Activator);
        var band = HamClock.Core.Bands.NameOf(s.FrequencyHz);
        // With an empty log index the status is Unknown without querying; an unresolved entity is
        // passed as number 0.
        var status = idx.Count > 0
            ? idx.StatusOf(s.Activator, band, s.ModeClass, entity?.Number ?? 0)
            : WorkedStatus.Unknown;
        // Distance and bearing stay null when the spot cannot be located or no home position is
        // set.
        var found = TryLocate(s.Activator, s.Grid, s.Latitude, s.Longitude, out var lat, out var lon, out _, out var precise);
        double? distance = null, bearing = null;
        if (found && Home is { } home)
        {
            distance = Maidenhead.DistanceKm(home.Lat, home.Lon, lat, lon);
            bearing = Maidenhead.BearingDeg(home.Lat, home.Lon, lat, lon);
        }
        // The marker is case-insensitive and stays false while `_ralDxCall` is empty.
        var row = new SpotRow(s, entity, status, distance, bearing, miles, now)
        {
            IsRalDx = _ralDxCall.Length > 0 && string.Equals(s.Activator, _ralDxCall, StringComparison.OrdinalIgnoreCase)
        };
        // NaN coordinates mark an unlocated spot; both map-point builders skip such spots with
        // `double.IsNaN`.
        return new LocatedSpot(s, row, found ? lat : double.NaN, found ? lon : double.NaN, precise);
    }

    /// <summary>Brings the collection in line with the new items with as few changes as possible (moves,
    /// replacements, inserts), so the bound views keep their state.</summary>
    private static void Replace<T>(ObservableCollection<T> target, IReadOnlyList<T> items) where T : class
    {
        // Reference set of the new items. An old item at position i may be overwritten only if it
        // is not needed later; otherwise the new item is inserted before it.
        var keep = new HashSet<T>(items, ReferenceEqualityComparer.Instance);
        // Invariant: after step i, target positions 0..i hold exactly items 0..i.
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (i < target.Count && ReferenceEquals(target[i], item)) continue;
            var from = -1;
            // Only later positions are searched, since earlier ones are already final.
            for (var j = i + 1; j < target.Count; j++)
            {
                if (ReferenceEquals(target[j], item)) { from = j; break; }
            }
            // Trace: target [A,B,C] and items [B,C]: Move(1,0) gives [B,A,C], Move(2,1) gives
            // [B,C,A], and trimming leaves [B,C]. With target [A,B] and items [C,A], A is still
            // needed, so C is inserted: [C,A,B], then trimmed to [C,A].
            if (from > i)
                target.Move(from, i);
            else if (i < target.Count && !keep.Contains(target[i]))
                target[i] = item;
            else
                target.Insert(i, item);
        }
        // Whatever remains past the new count is removed from the end.
        while (target.Count > items.Count)
            target.RemoveAt(target.Count - 1);
    }

    /// <summary>Reuses the existing row for each fresh row of the same spot that looks the same, updating only
    /// its age.</summary>
    private static List<SpotRow> Reuse(IEnumerable<SpotRow> current, List<SpotRow> fresh)
    {
        // `TryAdd` keeps the first row seen for a key when keys repeat.
        var byKey = new Dictionary<string, SpotRow>();
        foreach (var row in current)
            byKey.TryAdd(row.Spot.Key, row);
        for (var i = 0; i < fresh.Count; i++)
        {
            // Swapping in the old instance lets `Replace` see the same reference and leave that
            // row untouched; the fresh list is changed in place and returned.
            if (byKey.TryGetValue(fresh[i].Spot.Key, out var old) && old.SameView(fresh[i]))
            {
                old.UpdateAge(fresh[i].Age);
                fresh[i] = old;
            }
        }
        return fresh;
    }

    /// <summary>Adds the newest visible cluster spots to the map, at most <see cref="MaxDxOnMap"/>.</summary>
    private void AddDxPoints(List<MapPoint> list, DateTime now, ref long order)
    {
        var count = 0;
        // Newest first, so the cap keeps the most recent spots.
        foreach (var ls in _dxLocated.OrderByDescending(x => x.Spot.TimeUtc))
        {
            // Same filters as the cluster table except the text search.
            if (double.IsNaN(ls.Lat) || !BandVisible(ls.Spot.FrequencyHz) || !ModeVisible(ls.Spot.Mode)) continue;
            if (OnlyNew && ls.Row.Status is not (WorkedStatus.NewDxcc or WorkedStatus.NewBand or WorkedStatus.NewMode)) continue;
            // Only spots that pass the filters are counted; with a cap of 200, the 201st visible
            // spot ends the loop.
            if (++count > MaxDxOnMap) return;
            var s = ls.Spot;
            // Drives `Alpha`: under 10 minutes the point is opaque, 10 to 20 minutes gives 0.8,
            // and older gives 0.55, so a 15-minute-old spot is drawn at 0.8.
            var ageMin = (now - s.TimeUtc).TotalMinutes;
            list.Add(new MapPoint(ls.Lat, ls.Lon, WorldMapColors.ForFrequency(s.FrequencyHz), s.IsDx ? MapPointKind.Dx : MapPointKind.Local)
            {
                Label = s.Activator,
                Title = s.Activator,
                Chip = HamClock.Core.Bands.NameOf(s.FrequencyHz) + (s.Mode.Length > 0 ? " " + s.Mode : ""),
                Line2 = string.Join(" · ", new[] { ls.Row.Country, s.Reference, s.Comments }.Where(x => !string.IsNullOrWhiteSpace(x))),
                Line3 = $"{Fmt.Khz(s.FrequencyHz)} kHz  de {s.Spotter}  {Fmt.Age(s.TimeUtc, now)}"
                    + (ls.Precise ? "" : "  (" + CountryCentre + ")"),
                Alpha = ageMin < 10 ? 1 : ageMin < 20 ? 0.8 : 0.55,
                Ring = ls.Row.Status switch
                {
                    WorkedStatus.NewDxcc => WorldMapColors.NewDxcc,
                    WorkedStatus.NewBand => WorldMapColors.NewBand,
                    _ => (Color?)null
                },
                Path = ShowPaths,
                AlwaysLabel = true,
                Payload = ls.Row,
                Order = order++
            });
        }
    }

    /// <summary>Adds the visible activations (POTA, SOTA, WWFF, LLOTA) to the map.</summary>
    private void AddActivationPoints(List<MapPoint> list, DateTime now, ref long order)
    {
        // Taken in stored order, newest first, with no cap and no mode filter.
        foreach (var ls in _actLocated)
        {
            if (double.IsNaN(ls.Lat) || !BandVisible(ls.Spot.FrequencyHz)) continue;
            var s = ls.Spot;
            // Points are fully opaque for 30 minutes and then fade to 0.6; only a new DXCC gets a
            // ring, and `order` keeps counting from the DX points through the shared ref.
            list.Add(new MapPoint(ls.Lat, ls.Lon, WorldMapColors.ForProgram(s.Program), MapPointKind.Activation)
            {
                Label = s.Activator,
                Title = s.Activator,
                Chip = s.Program,
                Line2 = string.IsNullOrEmpty(s.ReferenceName) ? s.Reference : s.Reference + "  " + s.ReferenceName,
                Line3 = $"{Fmt.Khz(s.FrequencyHz)} kHz {s.Mode}  {Fmt.Age(s.TimeUtc, now)}",
                Alpha = (now - s.TimeUtc).TotalMinutes < 30 ? 1 : 0.6,
                Ring = ls.Row.Status == WorkedStatus.NewDxcc ? WorldMapColors.NewDxcc : null,
                Payload = ls.Row,
                Order = order++
            });
        }
    }

    /// <summary>
    /// Ignores a null row or a spot that yields no target; otherwise selects the target before
    /// tuning and logging it.
    /// </summary>
    [RelayCommand]
    private async Task TuneSpot(SpotRow? row)
    {
        if (row == null || TargetFromSpot(row.Spot) is not { } target) return;
        SelectTarget(target);
        await TuneAndLogAsync(target);
    }

    /// <summary>
    /// Same target handling as `TuneSpot`, without tuning.
    /// </summary>
    [RelayCommand]
    private void SelectSpot(SpotRow? row)
    {
        if (row == null || TargetFromSpot(row.Spot) is not { } target) return;
        SelectTarget(target);
    }

    /// <summary>
    /// Expression-bodied, so the text is looked up on every read.
    /// </summary>
    private static string VoacapClickHint =>
        Lang.getText("Voacap", "ClickHint", "Click the map or a spot - forecast for the DE → DX path");

    /// <summary>Starts the VOACAP service and sets the forecast controls from the settings.</summary>
    private void StartVoacap()
    {
        // Stored indexes are clamped into the preset ranges; a power is matched within 0.01 W, and
        // an unmatched power falls back to the 100 W preset.
        _voacapModeIndex = Math.Clamp(Settings.VoacapMode, 0, VoacapPresets.Modes.Length - 1);
        var w = Array.FindIndex(VoacapPresets.PowersW, v => Math.Abs(v - Settings.VoacapPowerW) < 0.01);
        _voacapPowerIndex = w >= 0 ? w : Array.IndexOf(VoacapPresets.PowersW, 100d);
        _voacapAntennaIndex = Math.Clamp(Settings.VoacapAntenna, 0, VoacapPresets.Antennas.Length - 1);
        // The backing fields are written directly, so change notifications are raised by hand.
        OnPropertyChanged(nameof(VoacapModeIndex));
        OnPropertyChanged(nameof(VoacapPowerIndex));
        OnPropertyChanged(nameof(VoacapAntennaIndex));
        // Order matters: the Rig and Log data can override the settings-based indexes above, the
        // sunspot load runs in the background unawaited, and a first forecast is requested
        // immediately.
        _voacap.Warmup();
        ApplyRalVoacap();
        _ = LoadSsnAsync();
        RequestVoacap();
    }

    /// <summary>Loads the sunspot number forecast. Once it has arrived, the VOACAP forecast refreshes.</summary>
    private async Task LoadSsnAsync()
    {
        try
        {
            await _ssnForecast.LoadAsync(_life.Token);
            // A second request once the monthly sunspot forecast is available.
            RequestVoacap();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.AddException(ex, "SSN NOAA"); }
    }

    /// <summary>Applies the station data of the Rig and Log configuration (antenna, gain, noise, required SNR
    /// per mode, power and the rig's mode) to the VOACAP controls, once per change of that data.</summary>
    private void ApplyRalVoacap()
    {
        var ral = _ral;
        if (ral == null) return;
        var rig = _ralRig;

        // Phone and FM map to 0, CW to 1 and data to 2; any other or missing rig mode leaves the
        // mode control unchanged.
        var modeIdx = rig?.Mode is { Length: > 0 } mode
            ? SpotModes.Classify(mode) switch
            {
                SpotModeClass.Cw => 1,
                SpotModeClass.Data => 2,
                SpotModeClass.Phone or SpotModeClass.Fm => 0,
                _ => (int?)null
            }
            : null;
        // The rig's reported output power; without it 100 W, as long as the configuration gives an antenna gain.
        var powerW = rig?.PowerW is > 0 ? rig.PowerW : ral.VoacapAntennaGainDbi is null ? null : (double?)100;
        // Formatted with `Fmt.Ic` so the key does not depend on culture; an unchanged key returns
        // early, so repeated calls apply nothing.
        var key = string.Create(Fmt.Ic,
            $"{ral.VoacapAntenna}|{ral.VoacapAntennaGainDbi}|{ral.VoacapNoise}|{ral.VoacapSnrPhone}|{ral.VoacapSnrCw}|{ral.VoacapSnrDigi}|{powerW}|{modeIdx}");
        if (key == _ralVoacapKey) return;
        _ralVoacapKey = key;

        _ralGainDbi = ral.VoacapAntennaGainDbi;
        _ralPowerW = powerW;
        _ralNoise = ral.VoacapNoise;
        // A SNR triple is kept only when all three values are set.
        _ralSnr = ral.VoacapSnrPhone is { } sp && ral.VoacapSnrCw is { } sc && ral.VoacapSnrDigi is { } sd
            ? (sp, sc, sd)
            : null;
        _ralMode = modeIdx;
        // Raised while the index properties are set and cleared in the finally even if a setter
        // throws.
        _applyingRal = true;
        try
        {
            // An explicit antenna index in range wins; otherwise the preset whose gain is nearest
            // the configured dBi is chosen.
            if (ral.VoacapAntenna is { } a && a >= 0 && a < VoacapPresets.Antennas.Length)
                VoacapAntennaIndex = a;
            else if (ral.VoacapAntennaGainDbi is { } gain)
                VoacapAntennaIndex = Enumerable.Range(0, VoacapPresets.Antennas.Length)
                    .MinBy(i => Math.Abs(VoacapPresets.Antennas[i].GainDbi - gain));
            // Example: 60 W against presets of 50 and 100 W gives |ln(50/60)| ≈ 0.18 and
            // |ln(100/60)| ≈ 0.51, so 50 W is chosen.
            if (powerW is { } p) // nearest preset power on a logarithmic scale
                VoacapPowerIndex = Enumerable.Range(0, VoacapPresets.PowersW.Length)
                    .MinBy(i => Math.Abs(Math.Log(VoacapPresets.PowersW[i] / p)));
            if (modeIdx is { } m) VoacapModeIndex = m;
        }
        finally { _applyingRal = false; }
        Log.Add(string.Create(Fmt.Ic,
            $"VOACAP z Rig and Log: antena {ral.VoacapAntenna} ({ral.VoacapAntennaGainDbi} dBi), szum {ral.VoacapNoise}, SNR {ral.VoacapSnrPhone}/{ral.VoacapSnrCw}/{ral.VoacapSnrDigi}, moc {powerW} W, emisja {rig?.Mode}"));
        RequestVoacap();
    }

    /// <summary>Schedules a VOACAP recomputation; calls within 350 ms of each other collapse into one.</summary>
    public void RequestVoacap()
    {
        // Created on the first call only; the tick stops the timer, so each burst of requests
        // computes once.
        _voacapDebounce ??= new DispatcherTimer(TimeSpan.FromMilliseconds(350), DispatcherPriority.Background, (_, _) =>
        {
            _voacapDebounce!.Stop();
            ComputeVoacapAsync();
        });
        // Restarting resets the countdown, so the computation runs 350 ms after the last call.
        _voacapDebounce.Stop();
        _voacapDebounce.Start();
    }

    /// <summary>Sunspot number for the forecast: the loaded forecast for the month, otherwise derived from the
    /// solar flux, otherwise the built-in value.</summary>
    private double CurrentSsn(DateTime now)
    {
        // The monthly forecast takes priority over both fallbacks.
        if (_ssnForecast.Get(now.Year, now.Month) is { } v) return v;
        // Solar flux is parsed with the invariant culture, and only values above 60 are used; "55"
        // or an unparsable value falls through to the built-in table.
        if (double.TryParse(Sfi, System.Globalization.NumberStyles.Float, Fmt.Ic, out var sfi) && sfi > 60)
            return SsnForecast.FromSolarFlux(sfi);
        return SsnForecast.BuiltInSsn(now.Year, now.Month);
    }
}
