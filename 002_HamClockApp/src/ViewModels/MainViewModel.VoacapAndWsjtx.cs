/*
 * Runs the VOACAP prediction for the selected DX target and manages the WSJT-X UDP listener that
 * feeds the decode list and map dots. ComputeVoacapAsync builds a request from the station, the
 * target and the radio or preset parameters, then publishes the prediction and a one-line summary.
 * WSJT-X messages arrive off the UI thread: decodes go into a locked list plus a call-to-grid
 * cache and raise a dirty flag, while status, heartbeat, close and QSO messages are posted to the
 * UI thread. The 1 Hz TickWsjtx rebuilds the decode rows from a snapshot of that list, and
 * AddWsjtxPoints reads the same list for the map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HamClock.App.Controls;
using HamClock.Core;
using HamClock.Core.Dxcc;
using HamClock.Core.Geo;
using HamClock.Core.Infrastructure;
using HamClock.Core.DalvoBex;
using HamClock.Core.Propagation;
using HamClock.Core.Spots;
using HamClock.Core.WsjtX;
using Bitmap = Avalonia.Media.Imaging.Bitmap;

namespace HamClock.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // =====================  VOACAP  =====================
    private async Task ComputeVoacapAsync()
    {
        // Every call takes a new sequence number, so a slower earlier prediction that finishes
        // later can tell it was superseded and drop its result.
        var seq = ++_voacapSeq;
        VoacapBusy = false;
        var home = Home;                          // Settings / geolocation
        if (home == null)
        {
            Prediction = null;
            VoacapMessage = Lang.getText("Voacap", "SetLocator", "Set the station locator in the settings");
            return;
        }
        var dx = Dx;
        if (dx == null)
        {
            Prediction = null;
            VoacapMessage = VoacapClickHint;
            VoacapSummary = "";
            return;
        }

        var now = DateTime.UtcNow;
        // The clamp keeps a stale or out-of-range index from overrunning the preset table.
        int mode = Math.Clamp(VoacapModeIndex, 0, VoacapPresets.Modes.Length - 1);

        // DX RBN: FT8/FT4 → digital mode with SNR threshold of FT8 (vs. SSB)
        var mc = SpotModes.Classify(dx.Mode);
        // The spot's mode class overrides the user's mode choice: Data selects index 2, CW index 1
        // and Phone index 0; any other class keeps the clamped UI index.
        if (mc == SpotModeClass.Data) mode = 2;
        else if (mc == SpotModeClass.Cw) mode = 1;
        else if (mc == SpotModeClass.Phone) mode = 0;          // SSB mode in RBN

        // RAL: radio parameters overwrite presets radii (settings used without radio)
        double snr = _ralSnr is { } ss ? mode switch
        {
            1 => ss.Cw,
            2 => ss.Data,
            _ => ss.Phone
        } : VoacapPresets.Modes[mode].SnrDbHz;
        // The RAL values (_ralSnr, _ralGainDbi, _ralNoise, _ralPowerW) win over the presets
        // whenever they are present. Each preset fallback clamps its own index, and the noise
        // value is rounded to a whole number.
        double gain = _ralGainDbi ?? VoacapPresets.Antennas[Math.Clamp(VoacapAntennaIndex, 0, VoacapPresets.Antennas.Length - 1)].GainDbi;
        int noise = _ralNoise is { } nd
            ? (int)Math.Round(nd)
            : VoacapPresets.Noise[Math.Clamp(Settings.VoacapNoise, 0, VoacapPresets.Noise.Length - 1)].Value;
        double power = _ralPowerW ?? VoacapPresets.PowersW[Math.Clamp(VoacapPowerIndex, 0, VoacapPresets.PowersW.Length - 1)];

        // Year and month come from the current UTC time, and the sunspot number comes from
        // CurrentSsn for that same moment.
        var req = new VoacapRequest(home.Lat, home.Lon, dx.Lat, dx.Lon, now.Year, now.Month,
            CurrentSsn(now), power, snr, gain, noise);

        // When the engine is disabled or unavailable, a sample prediction built from the request
        // is still shown and the engine status becomes the message. The busy flag stays false.
        if (_voacap.State is VoacapEngineState.Disabled or VoacapEngineState.Unavailable)
        {
            Prediction = VoacapPrediction.Sample(req);  // Sampling only - no OPLB IPC
            VoacapMessage = _voacap.StatusText;
            return;
        }

        // The busy flag is set only when a real engine call is made, and the finally block clears
        // it.
        VoacapBusy = true;
        try
        {
            var pred = await _voacap.PredictAsync(req);
            // Returning here leaves Prediction and the message to the newer request. That request
            // also owns the busy flag.
            if (seq != _voacapSeq) return;             // was superseded by a newer request
            if (pred == null)
            {
                // A null result while the engine has moved into Disabled or Unavailable shows the engine
                // status. Otherwise the last error is shown, with "superseded" as the fallback
                // text.
                VoacapMessage = _voacap.State is VoacapEngineState.Disabled or VoacapEngineState.Unavailable
                    ? _voacap.StatusText
                    : "VOACAP: " + Lang.formatText( "Voacap","NoResult", "no result ({0})", _voacap.LastError ?? Lang.getText( "Voacap","Superseded", "request superseded"));
                return;
            }
            Prediction = pred;
            VoacapMessage = null;
            UpdateVoacapSummary();
        }
        finally
        {
            // Only the latest request clears the busy flag, so an older one finishing late cannot
            // hide the spinner of a newer one still running.
            if (seq == _voacapSeq) VoacapBusy = false;
        }
    }

    /// <summary>
    /// Builds the summary for the current hour. An empty summary is used when there is no
    /// prediction.
    /// </summary>
    private void UpdateVoacapSummary()
    {
        var p = Prediction;
        if (p == null) { VoacapSummary = ""; return; }
        int h = CurrentHour;
        // A negative band index means no band is usable at this hour, and the summary then says
        // the bands are closed.
        int best = p.BestBand(h);
        var tail = best < 0
            ? Lang.getText("Voacap", "BandsClosed", "bands closed")
            : Lang.formatText("Voacap", "Best", "best {0} m ({1}%)",
                VoacapPrediction.BandNames[best], (p.Rel(best, h) * 100).ToString("0", Fmt.Ic));
        // The reliability fraction is scaled to a whole percent, so 0.734 becomes "73". MUF is
        // shown with one decimal, SSN as a whole number and power with at most one decimal, all
        // through Fmt.Ic.
        VoacapSummary = string.Create(Fmt.Ic, $"MUF {p.Muf(h):0.0} MHz · {tail} · SSN {p.Request.Ssn:0} · {p.Request.PowerW:0.#} W");
    }

    // ===========================  WSJT-X  ===========================
    // WSJT-X UDP_DATAGRAM listener: I/O on background thread, processing on UI thread.
    private async Task StartWsjtxAsync()
    {
        // The listener is stopped and the handler unsubscribed before anything else, so a restart
        // never stacks a second handler. If WSJT-X is disabled, the listener stays stopped with no
        // handler attached.
        await _wsjtx.StopAsync();
        _wsjtx.MessageReceived -= OnWsjtxMessage;

        if (!Settings.WsjtxEnabled)
        {
            WsjtxListen = Lang.getText("Wsjtx", "Disabled", "WSJT-X disabled in the settings");
            return;
        }

        int port = Settings.WsjtxPort;
        string how = "";
        // In AUTO mode the port of the UDP_hub output is used when the hub is enabled or found
        // running; otherwise the listener falls back to 2237. The text in how is appended to the
        // status so the user sees which source was chosen.
        if (Settings.WsjtxMode == "AUTO")
        {
            // The UDP_hub entry, which can respond to WSJT-X (Allow Reply) - double-click works.
            if (_ral?.Hub?.HamClockOutput is { } ho && (_ral.UdpHubEnabled || DalvoBexLocator.HubRunning()))
            {
                port = ho.Port;
                how = " (N0CALL UDP_hub: " + Lang.formatText( "Wsjtx","HubOutput", "output “{0}”", ho.Name) + ", "
                      + (ho.AllowReply ? Lang.getText( "Wsjtx","HubReply", "replies to WSJT-X")
                                       : Lang.getText( "Wsjtx","HubNoReply", "no Allow Reply - double-click will not work")) + ")";
            }
            else { port = 2237; how = " (WSJT-X: Settings → Reporting → UDP Server 127.0.0.1:2237)"; }
        }

        // Forward targets may be separated by semicolons, commas or spaces. Empty pieces are
        // dropped, so an empty setting gives no targets.
        var targets = Settings.WsjtxForward.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var s = new WsjtxSettings
        {
            Port = port,
            MulticastGroup = Settings.WsjtxMulticast,
            LoopbackOnly = Settings.WsjtxLoopbackOnly,
            ForwardTargets = targets
        };
        // The handler is attached before StartAsync so that no early packet is missed.
        _wsjtx.MessageReceived += OnWsjtxMessage;
        await _wsjtx.StartAsync(s);
        WsjtxListen = _wsjtx.StatusText + how;
    }

    private void OnWsjtxMessage(WsjtxInstance inst, WsjtxMessage msg)
    {
        var now = DateTime.UtcNow;
        // Every packet type refreshes the last-packet time, which TickWsjtx uses for the 45-second
        // staleness check.
        _wsjtxLastPacket = now;
        switch (msg)
        {
            case WsjtxDecode d:
            {
                var text = WsjtxText.Parse(d.Message);
                // The dial frequency is 0 when the instance has not sent a status yet. Later code
                // treats 0 as an unknown band.
                long freq = (long)(inst.Status?.DialFrequencyHz ?? 0);
                lock (_wsjtxLock)
                {
                    _decodes.Add((d, text, freq, now));
                    // The oldest entries are trimmed so the list holds at most MaxDecodes. For
                    // example, a count of MaxDecodes + 3 removes the first 3.
                    if (_decodes.Count > MaxDecodes) _decodes.RemoveRange(0, _decodes.Count - MaxDecodes);
                    // Only calls with a grid of at least 4 characters update the cache, and the
                    // newest grid and time overwrite any older entry.
                    if (text.From.Length > 0 && text.Grid.Length >= 4) _gridCache[text.From] = (text.Grid, now);
                }
                // Here only the flag is raised; the rows and the map are rebuilt on the next tick
                // on the UI thread.
                _decodesDirty = true;     // Processing sets MapDirty
                break;
            }
            case WsjtxStatus st:
                _wsjtxStatusMsg = st;
                // The status is stored and the state text is refreshed on the UI thread, because
                // these view-model properties are bound to the UI.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => UpdateWsjtxState(inst));
                break;
            case WsjtxClear:
                // The matching entries are removed under the lock, and the dirty flag makes the
                // next tick empty the rows and the map.
                lock (_wsjtxLock) _decodes.RemoveAll(x => x.Text is { } _);   // Clear(window)=0 clears everything
                _decodesDirty = true;
                break;
            case WsjtxQsoLogged q:
                Avalonia.Threading.Dispatcher.UIThread.Post(() => LogQso(q));
                break;
            case WsjtxHeartbeat or WsjtxClose:
                Avalonia.Threading.Dispatcher.UIThread.Post(() => UpdateWsjtxState(inst));
                break;
        }
    }

    /// <summary>QSO logged in WSJT-X: a notice only; Rig and Log writes it to the logbook (UDP_hub).</summary>
    private void LogQso(WsjtxQsoLogged q)
    {
        // The band name comes from the TX frequency of the logged QSO.
        var band = Bands.NameOf((long)q.TxFrequencyHz);
        Log.Add($"WSJT-X: QSO {q.DxCall} {band} {q.Mode}");
        ShowToast("WSJT-X: " + Lang.formatText("DalvoBex", "Logged", "logged {0} · {1} {2}", q.DxCall, band, q.Mode), 8);
    }

    private void UpdateWsjtxState(WsjtxInstance inst)
    {
        var st = inst.Status;
        // Activity follows the instance's staleness. Without a status, only its id and version are
        // shown.
        WsjtxActive = !inst.IsStale;
        if (st == null) { WsjtxState = $"{inst.Id} {inst.Version}".Trim(); return; }

        WsjtxTransmitting = st.Transmitting;
        var parts = new List<string>
        {
            $"{inst.Id} {inst.Version}".Trim(),
            Fmt.Mhz((long)st.DialFrequencyHz) + " MHz " + st.Mode
        };
        if (st.DxCall.Length > 0) parts.Add("DX " + st.DxCall + (st.DxGrid.Length > 0 ? " " + st.DxGrid : ""));
        // The status parts are picked in priority order: transmitting first, then TX enabled, then
        // decoding, and RX otherwise.
        parts.Add(st.Transmitting ? "TX"
               : st.TxEnabled       ? Lang.getText("Wsjtx","TxEnabled", "TX enabled")
               : st.Decoding        ? Lang.getText("Wsjtx","Decoding", "decoding")
               : "RX");
        WsjtxState = string.Join(" · ", parts);

        // Display dial frequency for FT8 etc.
        if (!_ralRadio && (_rig == null || !_rig.IsConnected))
            SetRigDisplay((long)st.DialFrequencyHz, st.Mode, st.Transmitting, "WSJT-X");
    }

    /// <summary>1 Hz tick: WSJT-X staleness + decode list filter + point items on map.</summary>
    private void TickWsjtx(DateTime now)
    {
        // If 45 seconds pass with no packet, activity and TX are cleared and the state shows the
        // last packet time.
        if (WsjtxActive && now - _wsjtxLastPacket > TimeSpan.FromSeconds(45))
        {
            WsjtxActive = false;
            WsjtxTransmitting = false;
            WsjtxState = "WSJT-X: " + Lang.formatText( "Wsjtx","NoPacketsSince", "no packets since {0} UTC", _wsjtxLastPacket.ToString("HH:mm", Fmt.Ic));
        }

        if (!_decodesDirty) return;
        // The flag is cleared before the snapshot, so decodes that arrive during the rebuild raise
        // it again and are picked up on the next tick.
        _decodesDirty = false;

        List<(WsjtxDecode D, WsjtxText T, long Freq, DateTime At)> snapshot;
        // Only the copy is taken under the lock. Lookups and row building run outside it.
        lock (_wsjtxLock) snapshot = _decodes.ToList();

        var worked = _logIndex;
        bool cqOnly = DecodesOnlyCq;
        string my = MyCall;
        var dxcc = DxccDatabase.Shared;
        var rows = new List<DecodeRow>(MaxDecodeRows);
        // The loop walks from the newest decode backwards and stops once MaxDecodeRows rows are
        // built.
        for (int i = snapshot.Count - 1; i >= 0 && rows.Count < MaxDecodeRows; i--)   // newest first
        {
            var (d, t, freq, _) = snapshot[i];
            // With the CQ-only filter on, a decode is kept only if it is a CQ or addressed to my
            // callsign.
            if (cqOnly && !t.IsCq && !t.IsTo(my)) continue;
            var ent = t.From.Length > 0 ? dxcc.Lookup(t.From) : null;
            // Worked status is checked only when there is a sending call and the log index has
            // entries. Decodes count as the Data mode class, and the DXCC number is 0 when the
            // prefix is unknown.
            var st = (t.From.Length > 0 && worked.Count > 0)
                ? worked.StatusOf(t.From, Bands.NameOf(freq), SpotModeClass.Data, ent?.Number ?? 0)
                : WorkedStatus.Unknown;
            // Target distance: from a grid or a prefix call (same rule as for spots).
            double? km = null;
            // A distance is given only when the station could be located and TryLocate reports the
            // position as calculated.
            if (Home is { } h && t.From.Length > 0
                && TryLocate(t.From, t.Grid, null, null, out double la, out double lo, out _, out bool calc) && calc)
                km = Maidenhead.DistanceKm(h.Lat, h.Lon, la, lo);
            rows.Add(new DecodeRow(d, t, ent, st, freq, my, Settings.Miles, km));
        }
        Replace(Decodes, rows);
        DecodesCount = rows.Count.ToString(Fmt.Ic);
        // The map is flagged so its WSJT-X dots are rebuilt from the same decodes.
        _mapDirty = true;
    }

    /// <summary>Prefix call grid from the cache (24 hours). Instead of GeoLite/ctydat prefix lookup.</summary>
    private string? LookupGridCache(string call)
    {
        // Entries older than 24 hours are ignored but stay in the cache.
        lock (_wsjtxLock)
            return _gridCache.TryGetValue(call, out var e) && DateTime.UtcNow - e.At < TimeSpan.FromHours(24) ? e.Grid : null;
    }

    private void AddWsjtxPoints(List<MapPoint> list, DateTime now, ref long order)
    {
        List<(WsjtxDecode D, WsjtxText T, long Freq, DateTime At)> recent;
        // Only decodes from the last 15 minutes are drawn.
        lock (_wsjtxLock) recent = _decodes.Where(x => now - x.At < TimeSpan.FromMinutes(15)).ToList();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byDecode = new Dictionary<WsjtxDecode, DecodeRow>();
        // Map points carry their list row as payload. The payload is null when the decode is not
        // in the current rows, for example when it was filtered out or is past the row cap.
        foreach (var r in Decodes) byDecode.TryAdd(r.Decode, r);       // Payload не по записи

        for (int i = recent.Count - 1; i >= 0; i--)                      // newest on top
        {
            var (d, text, freq, at) = recent[i];
            // Walking newest first with a case-insensitive set keeps only each station's latest
            // decode.
            if (text.From.Length == 0 || !seen.Add(text.From)) continue;   // One dot per station
            // The band filter applies only when the dial frequency is known.
            if (freq > 0 && !BandVisible(freq)) continue;                  // Band filtering

            // A grid in the message wins; otherwise the cache is tried. Stations with no parsable
            // grid get no dot.
            string? grid = text.Grid.Length >= 4 ? text.Grid : LookupGridCache(text.From);
            if (grid == null || !Maidenhead.TryToLatLon(grid, out double lat, out double lon)) continue;

            var color = freq > 0 ? WorldMapColors.ForFrequency(freq) : WorldMapColors.Other;
            bool toMe = text.IsTo(MyCall);
            double ageMin = (now - at).TotalMinutes;
            byDecode.TryGetValue(d, out var drow);

            // Opacity fades with age: 1.0 under 2 minutes, 0.75 under 6 (a 4-minute-old decode
            // gives 0.75) and 0.45 after that. SNR shows its sign, for example +5 or -12.
            list.Add(new MapPoint(lat, lon, color, MapPointKind.Wsjtx)
            {
                Label = text.From,
                Title = text.From,
                Chip = d.Mode.Length > 0 && d.Mode != "~" ? d.Mode : "FT8",
                Line2 = d.Message,
                Line3 = $"{d.Snr:+0;-0;0} dB  {grid}  {Fmt.Age(at, now)}",
                Alpha = ageMin < 2 ? 1.0 : ageMin < 6 ? 0.75 : 0.45,
                Ring = toMe ? WorldMapColors.NewDxcc : (text.IsCq ? Color.Parse("#38E07B") : null),
                AlwaysLabel = text.IsCq || toMe,             // CQ/call to me stand out, even in dense clusters
                Payload = drow,
                Order = order++
            });
        }
    }

    /// <summary>Decode entry locator: exact grid from a message or from the cache, otherwise call prefix.</summary>
    private DxTarget? TargetFromDecode(DecodeRow d)
    {
        // Returns null when the decode has no sending call or it cannot be located. A "~" or empty
        // mode code is shown as FT8, and other codes go through ModeName, which returns unknown
        // codes unchanged.
        var call = d.Text.From;
        if (call.Length == 0) return null;
        if (TryLocate(call, d.Text.Grid, null, null, out double lat, out double lon, out var src, out bool calc))
            return new DxTarget(call, lat, lon, src, d.FrequencyHz, d.Decode.Mode switch { "~" or "" => "FT8", _ => ModeName(d.Decode.Mode) },
                "WSJT-X", calc);
        return null;
    }

    /// <summary>WSJT-X mode code from the WSJT-X protocol: “~”=FT8, “+”=FT4, “#”=JT65, “@”=JT9, “`”=FST4, “:”=Q65, “&”=MSK144.</summary>
    private static string ModeName(string m) => m switch
    {
        "~" => "FT8", "+" => "FT4", "#" => "JT65", "@" => "JT9", "`" => "FST4", ":" => "Q65", "&" => "MSK144", _ => m
    };

    /// <summary>Double-clicking on a decode line (or the Reply button) - response via WSJT-X.</summary>
    private async Task ReplyToDecodeAsync(DecodeRow d)
    {
        // Yielding lets the click handler return before the reply and toasts run.
        await Task.Yield();          // Not blocking the UI event
        // The decode is refused only when it is not a CQ, not addressed to me and its text kind is
        // Other.
        if (!d.IsCq && !d.IsToMe && d.Text.Kind == WsjtxTextKind.Other)
        {
            ShowToast(Lang.getText("Wsjtx","ReplyOnlyCq", "You can reply only to a CQ or to a call to your callsign"), 6);
            return;
        }
        // Reply returns false when no WSJT-X instance can take the request, and the toast then
        // explains which options to enable.
        if (_wsjtx.Reply(d.Decode))            // “Auto-sequence“ in WSJT-X continues the exchange
            ShowToast("WSJT-X: " + Lang.formatText( "Wsjtx","ReplyTo", "reply to {0} ({1})", d.Text.From, d.Message), 6);
        else ShowToast(Lang.getText("Wsjtx","ReplyFailed", "Cannot reply - no active WSJT-X (enable “Accept UDP requests”, in UDP_hub “Allow Reply”)"), 9);
    }

    /// <summary>
    /// The decode becomes the selected target first, so VOACAP and the map follow it, and then the
    /// reply is sent. A null row is ignored.
    /// </summary>
    [RelayCommand]
    private async Task ReplyDecode(DecodeRow? d)
    {
        if (d == null) return;
        if (TargetFromDecode(d) is { } t) SelectTarget(t);
        await ReplyToDecodeAsync(d);
    }

    /// <summary>
    /// The toast reports whether a Halt Tx request could be sent to an active WSJT-X.
    /// </summary>
    [RelayCommand]
    private void HaltTx()
    {
        ShowToast(_wsjtx.HaltTx() ? "WSJT-X: " + Lang.getText("Wsjtx","Halted", "transmission stopped (Halt Tx)") : Lang.getText("Wsjtx","NoActive", "No active WSJT-X"), 6);
    }

    /// <summary>
    /// Clears every stored decode. The grid cache is kept, and the next tick empties the rows and
    /// the map.
    /// </summary>
    [RelayCommand]
    private void ClearDecodes()
    {
        lock (_wsjtxLock) _decodes.Clear();
        _decodesDirty = true;
    }
}
