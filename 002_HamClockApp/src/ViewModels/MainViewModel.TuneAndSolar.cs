/*
 * Part of the main view model that turns log QSOs into map points and handles a double-clicked
 * spot, either by sending a tab-separated spot record to the external logger over the TCP link or
 * by tuning the connected radio. It also opens QRZ and PSK Reporter pages and runs the solar
 * panel. A 20-second timer refreshes the moon text each tick and polls HamQSL, NOAA space weather
 * and SDO images on their own schedules, and NOAA values take precedence over HamQSL ones. Telnet
 * cluster clients, activation fetches and DX Summit all feed spot lists guarded by _spotLock. They
 * set _spotsDirty, and TickSpots rebuilds the spots from it at most once per second.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HamClock.App.Controls;
using HamClock.App.Services;
using HamClock.Core;
using HamClock.Core.Geo;
using HamClock.Core.Propagation;
using HamClock.Core.Rig;
using HamClock.Core.Spots;
using SkiaSharp;
using System.Diagnostics;
using HamClock.Core.DalvoBex;
using HamClock.Core.Infrastructure;
using Avalonia.Media;

namespace HamClock.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>QSO-y z bazy logu.</summary>
    private void AddQsoPoints(List<MapPoint> list, ref long order)
    {
        var now = DateTime.UtcNow;
        int n = 0;
        // The QSO cap depends on the map mode: mode 1 allows 100, mode 2 allows MaxDecodeRows, and
        // any other mode, including the time-window mode 0, allows QsoMapMax.
        int max = QsoMapMode switch { 1 => 100, 2 => MaxDecodeRows, _ => QsoMapMax };
        // Both limits use break rather than continue, so the loop stops at the first QSO outside
        // the window and relies on the order in which Recent yields entries.
        foreach (var q in _logIndex.Recent)
        {
            // ograniczenie czasowe dotyczy tylko trybu „czasowego”;
            // przy trybie „po liczbie” bierze się ostatnie N QSO
            if (QsoMapMode == 0 && now - q.TimeUtc > QsoMapWindow) break;
            // n counts every QSO examined, including ones that fail to locate below. With a cap of
            // 100, the loop ends after 100 entries even if fewer were plotted.
            if (n++ >= max) break;
            // A QSO whose position cannot be resolved from the call or grid is skipped without a
            // point.
            if (!TryLocate(q.Call, q.TheirGrid, null, null, out var la, out var lo, out _, out var approx)) continue;

            // QSOs from the last 24 hours are drawn at alpha 0.95 and older ones at 0.55.
            bool recent = now - q.TimeUtc < TimeSpan.FromHours(24);
            // The colour comes from the frequency when it is known. Otherwise it comes from the
            // band table colour, and an unknown band falls back to the Other colour.
            var colour = q.FrequencyHz > 0 ? WorldMapColors.ForFrequency(q.FrequencyHz)
                                           : Bands.Get(q.Band) is { } b ? Color.Parse(b.Color) : WorldMapColors.Other;
            // Line3 shows the grid if the QSO has one. An approximate location leaves it blank,
            // and otherwise it shows the country-centre text. Order is advanced through the ref
            // parameter so points keep a running sequence across the callers that fill the same
            // list.
            list.Add(new MapPoint(la, lo, colour, MapPointKind.Qso)
            {
                Label = q.Call,
                Title = q.Call,
                Chip = $"{q.Band} {q.Mode}",
                Line2 = "QSO " + q.TimeUtc.ToString("yyyy-MM-dd HH:mm", Fmt.Ic) + " UTC" + (q.Confirmed ? " · " + Lang.getText("DalvoBex", "Confirmed", "confirmed") : ""),
                Line3 = q.TheirGrid.Length > 0 ? q.TheirGrid : approx ? "" : CountryCentre,
                Alpha = recent ? 0.95 : 0.55, Size = 0.9, Payload = q, Order = order++,
            });
        }
    }

    // --- dostrojenie radiostacji (double-click na wpisie spota) ---

    /// <summary>Spot ma TRAFIĆ DO LOGU Rig and Log + stroić rigiem? Stroi sam Rig and Log — bez równoległego dostrojenia radiostacji.</summary>
    private async Task TuneAndLogAsync(DxTarget t)
    {
        // In logger mode the spot goes only to the logger, and the method returns before any radio
        // tuning.
        if (_ralRadio)
        {
            // Without the SendCallToLogger setting, the click does nothing at all.
            if (!Settings.SendCallToLogger) return;   // zgoda włączona w ustawieniach → bez niej klik MUSI być bezczynny
            // Tabs and line breaks inside a field are replaced by spaces so a value cannot split
            // the tab-separated record or end it early.
            static string Clean(string? v) => v is null ? "" : v.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            // The record has five fields: SPOT, call, grid, frequency and mode. The grid is sent
            // only when it is precise and at least 4 characters long, and it is cut to 6, so
            // "JO90ab12" becomes "JO90ab". A missing frequency becomes an empty field.
            var record = string.Join('\t', "SPOT", Clean(t.Call),
                Clean(t.Grid.Length >= 4 && t.Precise ? t.Grid[..Math.Min(6, t.Grid.Length)] : ""),
                t.FrequencyHz <= 0 ? "" : t.FrequencyHz.ToString(Fmt.Ic), Clean(t.Mode));
            // The link is read once into a local, so the connection check and the request use the
            // same object.
            var link = _tcp;
            IReadOnlyList<string>? fields = link is not null && link.IsConnected
                ? await link.RequestSpotAsync(record)
                : null;
            // pierwsza linia odpowiedzi (słowa kluczowe nie zależą od języka); jej brak oznacza brak odpowiedzi
            string? first = fields is { Count: > 0 } ? fields[0].Trim() : null;
            // The reason is the second tab field of the first reply line, or the whole line when
            // there is no tab. For example, "ERR\tBUSY" gives "BUSY".
            string reason = first is null ? "" : (first.Split('\t').ElementAtOrDefault(1) ?? first).Trim();
            // No reply gives the no-answer text, and "OK" in any letter case gives the sent text.
            // Any other reply is matched on its reason keyword, and unknown reasons are shown as
            // received.
            string msg = first is null ? Lang.getText("DalvoBex", "SpotNoAnswer", "Rig and Log did not answer")
                : first.Equals("OK", StringComparison.OrdinalIgnoreCase) ? (t.FrequencyHz > 0 ? Lang.formatText("DalvoBex", "SpotSent", "→ Rig and Log ({0} kHz)", Fmt.Khz(t.FrequencyHz)) : Lang.getText("DalvoBex", "SpotSentCall", "→ Rig and Log"))
                : reason.ToUpperInvariant() switch
                {
                    "TX"        => Lang.getText("DalvoBex", "SpotTx", "Rig and Log is transmitting - not tuned"),
                    "LOCKED"    => Lang.getText("DalvoBex", "SpotLocked", "clusters are locked in Rig and Log"),
                    "EMPTY"     => Lang.getText("DalvoBex", "SpotEmpty", "no call and no frequency"),
                    "NOT_READY" => Lang.getText("DalvoBex", "SpotNotReady", "the Rig and Log logbook window is not running"),
                    "BUSY"      => Lang.getText("DalvoBex", "SpotBusy", "Rig and Log is busy - try again"),
                    _           => "Rig and Log: " + reason,
                };
            Log.Add($"SPOT {t.Call} {t.FrequencyHz} {t.Mode} -> Rig and Log: {first ?? "brak odpowiedzi"}");
            ShowToast(t.Call + ": " + msg, 6);
            return;
        }
        // The radio path needs the tune-on-double-click setting and a positive frequency.
        // Otherwise nothing happens and no toast is shown.
        if (!Settings.TuneOnDoubleClick || t.FrequencyHz <= 0) return;

        // The rig is read once into a local so the connection check and the tune call target the
        // same instance.
        var rig = _rig;
        string what;
        if (rig is not null && rig.IsConnected)
        {
            // When the spot mode maps to no radio mode, the tune call gets the default mode and
            // false for the second flag.
            var radioMode = SpotModes.ToRadioMode(t.Mode, t.FrequencyHz);
            what = await rig.TuneAsync(t.FrequencyHz, radioMode?.Item1 ?? default, radioMode?.Item2 ?? false)
                ? Lang.formatText("DalvoBex", "RadioTuned", "radio {0} kHz", Fmt.Khz(t.FrequencyHz))
                : Lang.getText("DalvoBex", "RadioRefused", "radio: tuning refused");
        }
        else what = Lang.getText("DalvoBex", "RadioNotConnected", "radio not connected");
        ShowToast(t.Call + ": " + what, 6);
    }

    [RelayCommand]
    private async Task TuneTarget()
    {
        // Dx is read once so a change between the null check and the call has no effect.
        var d = Dx;
        if (d is not null) await TuneAndLogAsync(d);
    }

    /// <summary>Przeglądarka MCP wystrzeliwuje test wpisu DX (QSY + log) bez klikania mapy.</summary>
    public Task TestSpotAsync(string call, long frequencyHz, string mode, string grid) =>
        TuneAndLogAsync(new DxTarget(call.Trim().ToUpperInvariant(), 0, 0, grid.Trim(), frequencyHz,
            mode.Trim(), "TEST", grid.Trim().Length >= 4, "", "", 0));

    // --- podgląd z zewnątrz (QRZ, PSK Reporter) ---

    [RelayCommand]
    private void OpenQrz()
    {
        var d = Dx;
        // Calls of two characters or fewer are ignored.
        if (d is null || d.Call is not { Length: > 2 }) return;
        // The call is escaped so characters such as '/' in portable calls stay inside the path
        // segment.
        OpenUrl("https://www.qrz.com/db/" + Uri.EscapeDataString(d.Call));
    }

    [RelayCommand]
    private void OpenPskMap()
    {
        // The link needs an own call of at least 3 characters.
        if (MyCall.Length < 3) return;
        OpenUrl("https://pskreporter.info/pskmap.html?preset&callsign=" + Uri.EscapeDataString(MyCall) + "&timerange=1800");
    }

    public static void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to the operating system's default handler. A failure is
        // only written to the log.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Add($"Otwarcie {url}: {ex.Message}"); }
    }

    // --- słońce ---

    private void StartSolar()
    {
        // The saved image code is looked up in the list, and an unknown code falls back to index
        // 0.
        int i = SdoImages.ToList().FindIndex(s => s.Code == Settings.SdoImage);
        _sdoIndex = i < 0 ? 0 : i;
        // The backing field is set directly, so the change notification is raised by hand.
        OnPropertyChanged(nameof(SdoIndex));

        // Cached data is shown at once, so the panel is filled before the first network refresh
        // completes.
        var sd = _solar.LoadCached();          // pokaż stare dane zaraz, potem odśwież
        if (sd is not null) ApplyHamqsl(sd);

        // Each timer tick starts SolarTickAsync without awaiting it, and _solarBusy stops
        // overlapping runs.
        _solarTimer = new DispatcherTimer(TimeSpan.FromSeconds(20), DispatcherPriority.Background, (_, _) => _ = SolarTickAsync());
        _solarTimer.Start();
        // The first tick runs immediately instead of waiting 20 seconds.
        _ = SolarTickAsync();
    }

    private async Task SolarTickAsync()
    {
        // If the previous tick is still awaiting a download, this tick is skipped entirely.
        if (_solarBusy) return;
        _solarBusy = true;
        try
        {
            var now = DateTime.UtcNow;
            UpdateMoon(now);
            // HamQSL is fetched only when both this class's 5-minute throttle and the service's
            // own NextRefreshUtc have passed.
            if (now >= _nextHamqsl && now >= _solar.NextRefreshUtc)
            {
                // The next time is set before the await, so a failed or slow fetch still waits 5
                // minutes before the next try.
                _nextHamqsl = now.AddMinutes(5);
                if (await _solar.RefreshAsync(_life.Token) is { } sd) ApplyHamqsl(sd);
            }
            if (now >= _nextNoaa)
            {
                _nextNoaa = now + SpaceWeatherService.RefreshInterval;
                if (await _space.RefreshAsync(_life.Token) is { } sw) ApplyNoaa(sw);
            }
            if (now >= _nextSdo)
            {
                // The SDO image is reloaded every 15 minutes. NextSdo reloads it at once when the
                // index changes.
                _nextSdo = now.AddMinutes(15);
                await LoadSdoAsync();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.AddException(ex, "Słońce"); }
        finally { _solarBusy = false; }
    }

    private void UpdateMoon(DateTime now)
    {
        // Illumination is a fraction, shown as a percentage; 0.734 becomes "73%".
        double phase = MoonCalc.Illumination(now);
        string elev = "";
        if (Home is { } home)
        {
            double el = MoonCalc.ElevationDeg(home.Lat, home.Lon, now);
            // An elevation of zero counts as above the horizon. For negative values the text uses
            // the absolute value, so -12.4 reads "12° below".
            elev = " · " + (el >= 0
                ? Lang.formatText("Solar", "MoonAbove", "{0}° above the horizon", Math.Abs(el).ToString("0", Fmt.Ic))
                : Lang.formatText("Solar", "MoonBelow", "{0}° below the horizon", Math.Abs(el).ToString("0", Fmt.Ic)));
        }
        MoonText = $"☾ {MoonCalc.PhaseName(now)} {(phase * 100).ToString("0", Fmt.Ic)}%{elev}";
    }

    private void ApplyHamqsl(SolarData d)
    {
        // preferuj NOAA, gdy już dostarczył dane
        if (_space.Current is null)
        {
            if (d.SolarFlux is { } f) SetSfi(f);
            if (d.KIndex is { } k) SetK(k);
            if (d.SolarWind is { } wind) SolarWind = $"{wind:0}";
            if (d.MagneticField is { } bz) SetBz(bz);
            if (d.XRay.Length > 0) { XRay = d.XRay; XRayBrush = XRayColor(d.XRayLevel); }
        }
        // Missing sunspot or A-index values are shown as "--".
        Ssn = d.Sunspots is { } s ? $"{s:0}" : "--";
        AIndex = d.AIndex is { } a ? $"{a:0}" : "--";
        GeomagText = d.GeomagField.Length > 0 ? Lang.formatText("MainWindow", "Geomag", "Geomagnetic field: {0}", d.GeomagField) : "";
        SignalNoiseText = d.SignalNoise.Length > 0 ? Lang.formatText("MainWindow", "SignalNoise", "Noise: {0}", d.SignalNoise) : "";
        SolarUpdated = d.UpdatedText.Trim();

        // The band table is cleared and rebuilt from the latest report rather than merged.
        BandConditions.Clear();
        foreach (var bc in d.Bands)
            BandConditions.Add(new BandConditionRow(bc.Name, QText(bc.Day), QBrush(bc.Day), QText(bc.Night), QBrush(bc.Night)));

        // VHF entries whose value contains "Closed" are dropped, and the rest are joined with " ·
        // ".
        var openVhf = d.Vhf.Where(v => !v.Value.Contains("Closed", StringComparison.OrdinalIgnoreCase))
                           .Select(v => $"{v.Name} {v.Location}: {v.Value}").ToList();
        VhfConditions = "VHF: " + (openVhf.Count > 0 ? string.Join(" · ", openVhf) : Lang.getText("Solar", "VhfNone", "no openings (aurora, Es)"));

        // The VOACAP prediction is requested again after each new HamQSL report.
        RequestVoacap();
    }

    private void ApplyNoaa(SpaceWeather sw)
    {
        // dokładniejsze wartości NOAA wygrywają z wartościami HamQSL
        if (sw.FluxNow is { } f) SetSfi(f);
        if (sw.KpNow is { } k) SetK(k);
        if (sw.SolarWindSpeed is { } ws) SolarWind = $"{ws:0}";
        if (sw.Bz is { } bz) SetBz(bz);
        if (sw.XRayNow is { } xr)
        {
            XRay = SpaceWeather.XRayClass(xr);
            // The flux thresholds follow the standard X, M and C flare classes (1e-4, 1e-5 and
            // 1e-6 W/m²), mapped to levels 4, 3 and 2. Anything weaker is level 1.
            XRayBrush = XRayColor(xr >= 1e-4 ? 4 : xr >= 1e-5 ? 3 : xr >= 1e-6 ? 2 : 1);
        }
        if (sw.Scales is { } sc)
        {
            Scales = $"R{sc.R} S{sc.S} G{sc.G}";
            // The colour follows the worst of the three NOAA scales. R1 S0 G3 gives 3 and the poor
            // brush; all zeros gives the good brush.
            int w = Math.Max(sc.R, Math.Max(sc.S, sc.G));
            ScalesBrush = w >= 3 ? PoorBrush : w >= 1 ? FairBrush : GoodBrush;
        }
        KpBars.Clear();
        // Only the last 24 Kp readings are shown, each labelled with its day, month and hour.
        foreach (var p in sw.Kp.TakeLast(24))
            KpBars.Add(new KpBar(p.Value, p.TimeUtc.ToString("dd.MM HH", Fmt.Ic) + "h"));
    }

    private void SetSfi(double f)
    {
        Sfi = $"{f:0}";
        // An SFI of 150 or more is good, 100–149 cyan, 80–99 normal and below 80 fair. For
        // example, 120 is shown in cyan.
        SfiBrush = f >= 150 ? GoodBrush : f >= 100 ? CyanValueBrush : f >= 80 ? NormalBrush : FairBrush;
    }

    private void SetK(double k)
    {
        // Whole values print without a decimal, so 3 becomes "3" and 3.33 becomes "3.3".
        KIndex = k.ToString(k % 1 == 0 ? "0" : "0.0", Fmt.Ic);
        KBrush = k >= 6 ? PoorBrush : k >= 5 ? OrangeBrush : k >= 4 ? FairBrush : GoodBrush;
    }

    private void SetBz(double bz)
    {
        // Positive values get a '+' and zero prints as "0". A Bz of -6.2 shows "-6.2" in orange,
        // because -5 and below is orange and -10 and below is poor.
        Bz = bz.ToString("+0.0;-0.0;0", Fmt.Ic);
        BzBrush = bz <= -10 ? PoorBrush : bz <= -5 ? OrangeBrush : NormalBrush;
    }

    /// <summary>
    /// A null level matches no pattern and falls to the good brush.
    /// </summary>
    private static IBrush XRayColor(double? level) => level switch
    { >= 4 => PoorBrush, >= 3 => OrangeBrush, >= 2 => FairBrush, _ => GoodBrush };

    private static string QText(BandQuality q) => q switch
    {
        BandQuality.Good => Lang.getText("Solar", "Good", "good"),
        BandQuality.Fair => Lang.getText("Solar", "Fair", "fair"),
        BandQuality.Poor => Lang.getText("Solar", "Poor", "poor"),
        _ => "?"
    };
    private static IBrush QBrush(BandQuality q) => q switch { BandQuality.Good => GoodBrush, BandQuality.Fair => FairBrush, BandQuality.Poor => PoorBrush, _ => NormalBrush };

    private async Task LoadSdoAsync()
    {
        // The index is clamped so an out-of-range SdoIndex still picks a valid image.
        var (file, name) = SdoImages[Math.Clamp(SdoIndex, 0, SdoImages.Count - 1)];
        byte[]? bytes = await SolarService.GetBytesAsync("https://sdo.gsfc.nasa.gov/assets/img/latest/latest_512_" + file + ".jpg", _life.Token);
        // On a network failure only the caption changes, and the previous image stays displayed.
        if (bytes is null) { SdoCaption = name + " · " + Lang.getText("Solar", "SdoNoImage", "no image (network)"); return; }
        try
        {
            using var ms = new MemoryStream(bytes);
            var bmp = new Bitmap(ms);
            // The old bitmap is disposed only after the property points at the new one.
            var old = SdoImage; SdoImage = bmp; old?.Dispose();
            SdoCaption = $"{name} · SDO/NASA · {DateTime.UtcNow:HH:mm} UTC";
        }
        catch (Exception ex) { Log.Add("SDO: " + ex.Message); }
    }

    /// <summary>
    /// The index wraps around, so stepping past the last image returns to the first.
    /// </summary>
    [RelayCommand]
    private void NextSdo() => SdoIndex = (SdoIndex + 1) % SdoImages.Count;

    // --- spoty (DX clusters, POTA, SOTA, WWFF, LLOTA, WSJT-X, JTAlert) ---

    private void SpotFilterChanged()
    {
        // Any filter change marks both the spot list and the map for rebuilding on the next tick.
        _spotsDirty = true;
        _mapDirty = true;
    }

    /// <summary>Login klastra = własny znak + SSID.</summary>
    private string ClusterLogin
    {
        get
        {
            // Examples: "N0CALL" with SSID "2" or "-2" gives "N0CALL-2". A call that already
            // contains '-' is used unchanged, and a call shorter than 3 characters gives an empty
            // login.
            string c = MyCall.Trim();
            if (c.Length < 3) return "";
            string ssid = Settings.ClusterSsid.Trim();
            if (ssid.Length == 0 || c.Contains('-')) return c;
            return c + (ssid.StartsWith('-') ? ssid : "-" + ssid);
        }
    }

    // --- start / stop klastrów (także na żywo, po zmianie ustawień) ---

    /// <summary>Spot LLOTA bez współrzędnych dostaje współrzędne jeziora z listy LLOTA.</summary>
    private static Spot WithLake(Spot s)
    {
        // Only LLOTA spots with no latitude and a reference found in the shared list are changed;
        // every other spot is returned as is.
        if (s.Program != "LLOTA" || s.Latitude.HasValue || !LlotaReferences.Shared.TryGet(s.Reference, out var lake))
            return s;
        // A grid already on the spot is kept, and the lake grid fills it only when empty.
        return s with { Latitude = lake.Lat, Longitude = lake.Lon, Grid = string.IsNullOrEmpty(s.Grid) ? lake.Grid : s.Grid };
    }

    private void StartSpots()
    {
        // LLOTA pobieramy od razu — z cache jest stąd wpis na mapie natychmiast po starcie
        if (Settings.LlotaEnabled)
            _ = Task.Run(async () =>
            {
                // _spotsDirty is set after the cache load and again after the refresh, so cached
                // lakes appear before the network answers.
                LlotaReferences.Shared.LoadCached();
                _spotsDirty = true;
                await LlotaReferences.Shared.RefreshAsync(_life.Token);
                _spotsDirty = true;
            });
        StartClusters();
        // Activations are fetched on the first tick, while DX Summit waits 8 seconds to give
        // telnet time to connect.
        _nextActivations = DateTime.UtcNow;
        _nextSummit = DateTime.UtcNow.AddSeconds(8);   // DX Summit tylko gdy nie ma telnetu (8 s)
    }

    /// <summary>Włącza telnetowe klastry wg ustawień.</summary>
    private void StartClusters()
    {
        // In offline mode no cluster clients are created.
        if (NetPolicy.Offline)
        {
            ClusterStatus = "--offline";
            return;
        }
        if (!Settings.TelnetEnabled)
        {
            ClusterStatus = Lang.getText("Spots", "TelnetOff", "Telnet cluster disabled")
                            + (Settings.DxSummitEnabled ? " - " + Lang.getText("Spots", "SpotsFromDxSummit", "spots from DX Summit") : "");
            return;
        }
        foreach (var node in Settings.ClusterNodes.Where(n => n.Enabled))
        {
            // The login is passed as a delegate rather than a string, so the client gets the
            // current call each time it invokes it.
            var c = new DxClusterClient(node, () => ClusterLogin);
            c.SpotReceived += OnClusterSpot;
            // State changes are posted to the UI thread before the status properties are updated.
            c.StateChanged += _ => Dispatcher.UIThread.Post(UpdateClusterStatus);
            _clusters.Add(c);
            c.Start();
        }
        // If the setting is on but no node is enabled, the status explains it, and the call below
        // returns at once because the list is empty.
        if (_clusters.Count == 0) ClusterStatus = Lang.getText("Spots", "NoNodes", "No cluster nodes enabled - see the settings");
        UpdateClusterStatus();
    }

    /// <summary>Rozłącza klastry telnetowe.</summary>
    private async Task StopClustersAsync()
    {
        // The list is copied and cleared before the stops are awaited, so the status and tick code
        // already see no clients while they close.
        var old = _clusters.ToArray();
        _clusters.Clear();
        await Task.WhenAll(old.Select(c => c.StopAsync()));
    }

    /// <summary>Zamyka stare telnety i je zastępuje wg aktualnych ustawień (bez DX Summit).</summary>
    private async Task RestartClustersAsync()
    {
        await StopClustersAsync();
        // Telnet spots from the old nodes are discarded under the lock, and activation spots are
        // kept.
        lock (_spotLock) _telnetSpots.Clear();
        StartClusters();
        _spotsDirty = true;
    }

    private void UpdateClusterStatus()
    {
        // With no clients, the status text set in StartClusters is left untouched.
        if (_clusters.Count == 0) return;
        var up = _clusters.Where(c => c.State == DxClusterState.Connected).ToList();
        ClusterConnected = up.Count > 0;
        // The status lists the connected node names, or shows the first client's own status text
        // when none is connected.
        ClusterStatus = up.Count > 0 ? "● " + string.Join(", ", up.Select(c => c.Name)) : _clusters[0].StatusText;
    }

    /// <summary>
    /// This handler adds under _spotLock. Past 3000 entries the oldest 1000 are removed, leaving
    /// 2000.
    /// </summary>
    private void OnClusterSpot(DxClusterClient c, Spot s)
    {
        lock (_spotLock)
        {
            _telnetSpots.Add(s);
            if (_telnetSpots.Count > 3000) _telnetSpots.RemoveRange(0, 1000);
        }
        _spotsDirty = true;
    }

    private void TickSpots(DateTime now)
    {
        // Activations are polled every 60 seconds and never while a fetch is running. The task is
        // started without being awaited.
        if (now >= _nextActivations && !_fetchingActivations)
        {
            _nextActivations = now.AddSeconds(60);
            FetchActivationsAsync();
        }
        bool telnetUp = _clusters.Any(c => c.State == DxClusterState.Connected);
        // DX Summit is polled only when it is enabled and no telnet node is connected.
        if (Settings.DxSummitEnabled && !telnetUp && now >= _nextSummit && !_fetchingSummit)
        {
            _nextSummit = now.AddSeconds(60);
            FetchSummitAsync();
        }
        // Rebuilds are limited to one per second, however often the flag is set.
        if (_spotsDirty && now - _lastSpotsRebuild >= TimeSpan.FromSeconds(1))
        {
            _spotsDirty = false;
            _lastSpotsRebuild = now;
            RebuildSpots(now);
        }
    }

    private async Task FetchActivationsAsync()
    {
        _fetchingActivations = true;
        try
        {
            var kinds = new List<SpotSourceKind>();
            if (Settings.PotaEnabled) kinds.Add(SpotSourceKind.Pota);
            if (Settings.SotaEnabled) kinds.Add(SpotSourceKind.Sota);
            if (Settings.WwffEnabled) kinds.Add(SpotSourceKind.Wwff);
            if (Settings.LlotaEnabled) kinds.Add(SpotSourceKind.Llota);
            // With no source enabled the method returns early, and the finally block still clears
            // the fetching flag.
            if (kinds.Count == 0) return;

            var results = await _spotHttp.FetchManyAsync(kinds, _life.Token);
            var all = results.SelectMany(r => r.Spots).ToList();
            // The activation list is replaced as a whole under the lock, so readers never see a
            // half-filled list.
            lock (_spotLock) _activationSpots = all;
            _spotsDirty = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.AddException(ex, "Spoty POTA/SOTA/WWFF/LLOTA"); }
        finally { _fetchingActivations = false; }
    }
}
