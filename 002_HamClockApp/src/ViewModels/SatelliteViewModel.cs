using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using HamClock.Core.Infrastructure;
using HamClock.Core.Satellites;

namespace HamClock.App.ViewModels;

/// <summary>One line of the pass list. <see cref="Now"/> marks the pass in progress.</summary>
public sealed record PassRow(string Text, bool Now)
{
    public IBrush Brush => Now ? NowBrush : NextBrush;

    private static readonly IBrush NowBrush = new SolidColorBrush(Color.Parse("#38E07B"));
    private static readonly IBrush NextBrush = new SolidColorBrush(Color.Parse("#D6DEE7"));
}

/// <summary>
/// Backs the Satellites board and window: the satellite list, the transponder band plan, azimuth/elevation
/// right now and the pass list. Position every second against the live clock; pass prediction on
/// changing satellite and again once the first pass found is over or the searched span runs out.
/// </summary>
public sealed partial class SatelliteViewModel : ObservableObject, IDisposable
{
    private readonly Observer? _observer;
    private readonly int _dalvoBexSat;
    private readonly DispatcherTimer _timer;
    private int _passSeq;

    public ObservableCollection<Satellite> Satellites { get; } = [];
    public ObservableCollection<TransponderRow> Transponders { get; } = [];
    public ObservableCollection<PassRow> Passes { get; } = [];

    [ObservableProperty] private Satellite? _selected;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _orbitText = "";
    [ObservableProperty] private string _nowText = "";
    /// <summary>Current azimuth / elevation in degrees, for the compass pane.</summary>
    [ObservableProperty] private double _satAz;
    [ObservableProperty] private double _satEl = -1;
    [ObservableProperty] private IReadOnlyList<Point>? _passTrack;
    [ObservableProperty] private string _passTitle = "";

    private List<SatPass> _passes = [];
    private DateTime _trackFor;
    private DateTime _researchAt;

    public SatelliteViewModel(IReadOnlyList<Satellite> satellites, Observer? observer, int selectedNorad,
        int dalvoBexSat)
    {
        _observer = observer;
        _dalvoBexSat = dalvoBexSat;
        foreach (var s in satellites) Satellites.Add(s);
        // Selection falls back from the requested NORAD number to the rig-and-log satellite, then
        // to the first in the list, and stays null only when the list is empty.
        _selected = Satellites.FirstOrDefault(s => s.Norad == selectedNorad)
                    ?? Satellites.FirstOrDefault(s => s.Norad == dalvoBexSat)
                    ?? Satellites.FirstOrDefault();
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => Update());
        _timer.Start();
        // Called by hand because assigning the field skips the generated change handler, so the
        // first satellite would otherwise show no orbit, transponders or passes.
        OnSelectedChanged(_selected);
    }

    /// <summary>Azimuth and elevation need the QTH — without it the position lines say so instead of going blank.</summary>
    public bool HasObserver => _observer != null;

    public string NoObserverText => Lang.getText("SatWindow", "NoQth",
        "Set the locator in the settings - positions and passes need the QTH");

    /// <summary>
    /// Hz to MHz with six decimals, so the value reads to the Hz: 145,800,000 Hz becomes "145.800
    /// 000".
    /// </summary>
    private static string Mhz(double hz) => (hz / 1e6).ToString("0.000 000", Fmt.Ic);

    partial void OnSelectedChanged(Satellite? value)
    {
        Transponders.Clear();
        Passes.Clear();
        _passes = [];
        PassTrack = null;
        if (value is null) return;

        var cls = SatOrbits.ClassOf(value.Tle);
        Title = (value.Norad == _dalvoBexSat ? "★ " : "") + value.DisplayName
                + (value.Name != value.DisplayName ? " · " + value.Name : "")
                + " · NORAD " + value.Norad.ToString(Fmt.Ic);
        var clsName = SatOrbits.ClassName(cls);
        OrbitText = Lang.formatText("SatWindow", "Orbit", "{0} · period {1} min · inclination {2}° · LoTW: {3}",
            clsName, value.Tle.PeriodMin.ToString("0", Fmt.Ic),
            value.Tle.InclinationDeg.ToString("0.0", Fmt.Ic),
            value.LotwName.Length > 0 ? value.LotwName : "-");

        if (_observer != null) FindPasses(value);
        Update();
    }

    /// <summary>Starts a pass search for the satellite; the result lands on the UI thread.</summary>
    private void FindPasses(Satellite value)
    {
        // Each search bumps the sequence before starting; the captured value ties the result to
        // this search.
        var seq = ++_passSeq;
        var obs = _observer!;
        var model = value.Model;
        // The search starts 20 minutes back so a pass already under way is still found, and
        // runs 24.3 hours so a full day ahead stays covered after that offset.
        var from = DateTime.UtcNow.AddMinutes(-20);
        var span = TimeSpan.FromHours(24.3);
        _researchAt = DateTime.MaxValue;
        Task.Run(() => SatPasses.Find(model, obs, from, span))
            .ContinueWith(t => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Only the newest search may land: a slower result for a satellite already
                // left behind is dropped by the sequence check, and a faulted search leaves
                // the list empty.
                if (seq != _passSeq) return;
                _researchAt = from + span;
                if (t.IsFaulted) return;
                // Keep the pass in progress in the list.
                _passes = t.Result.Where(p => p.Los > DateTime.UtcNow).ToList();
                if (_passes.Count > 0) _researchAt = _passes[0].Los;
                Update();
            }));
    }

    private void Update()
    {
        var sat = Selected;
        if (sat is null) return;
        var now = DateTime.UtcNow;
        if (_observer != null && now >= _researchAt) FindPasses(sat);
        // Without an observer the look is a default value whose Ok is false, so every
        // position-dependent part below falls back to its plain form.
        var look = _observer is { } obs ? SatGeo.Look(sat.Model, obs, now) : default;
        if (look.Ok)
        {
            // The first pass not yet over is either in progress (AOS already passed) or the next
            // one; its LOS or AOS is counted down.
            var cur = _passes.FirstOrDefault(p => p.Los > now);
            var passPart = cur is null ? ""
                : cur.Aos <= now
                    ? " · LOS " + cur.Los.ToString("HH:mm:ss", Fmt.Ic) + " ("
                      + Lang.formatText("SatWindow", "In", "in {0}", Span(cur.Los - now)) + ")"
                    : " · AOS " + cur.Aos.ToString("HH:mm:ss", Fmt.Ic) + " ("
                      + Lang.formatText("SatWindow", "In", "in {0}", Span(cur.Aos - now)) + ")";
            NowText = string.Create(Fmt.Ic,
                $"az {look.AzDeg:0}° · el {look.ElDeg:0}° · {look.RangeKm:0} km · " +
                $"{look.RangeRateKmS:+0.00;-0.00} km/s · {look.AltKm:0} km") + passPart;
            SatAz = look.AzDeg;
            SatEl = look.ElDeg;
        }
        else
        {
            NowText = HasObserver ? "" : NoObserverText;
            // An elevation of -1 marks "no position" for the compass pane, matching the field's
            // starting value.
            SatEl = -1;
        }

        // Transponders with the live Doppler-corrected frequencies and the uplink CTCSS tone.
        var rangeRate = look.Ok ? look.RangeRateKmS : 0;
        var rows = new List<TransponderRow>();
        foreach (var t in sat.Transponders)
        {
            var title = (t.SatMode.Length > 0 ? t.SatMode + " · " : "") + t.Description;
            var down = ("↓ " + Mhz(t.DownCenter) + " " + t.Mode).TrimEnd()
                     + (look.Ok ? " → RX " + Mhz(SatGeo.DownlinkOnGround(t.DownCenter, rangeRate)) : "");
            var up = t.HasUplink
                ? ("↑ " + Mhz(t.UpCenter) + " " + t.UpMode).TrimEnd()
                  + (look.Ok ? " → TX " + Mhz(SatGeo.UplinkOnGround(t.UpCenter, rangeRate)) : "")
                  + (t.Ctcss > 0 ? " · CTCSS " + t.Ctcss.ToString("0.0", Fmt.Ic) : "")
                : "";
            if (t.Linear)
                title += " · " + Lang.formatText("SatWindow", "Linear", "linear {0} kHz{1}",
                    ((t.DownHigh - t.DownLow) / 1000).ToString(Fmt.Ic), t.Invert ? ", " + Lang.getText("SatWindow", "Inverting", "inverting") : "");
            rows.Add(new TransponderRow(title, down, up));
        }
        // Rebuild only when the band plan's shape changed — otherwise the code edits rows in place
        // (an ObservableCollection rebuild tears down every row's widgets for nothing).
        if (rows.Count != Transponders.Count)
        {
            Transponders.Clear();
            foreach (var r in rows) Transponders.Add(r);
        }
        else
            for (var i = 0; i < rows.Count; i++)
                if (!Transponders[i].Equals(rows[i])) Transponders[i] = rows[i];

        var items = _passes.Where(p => p.Los > now).Select(p =>
        {
            var text = p.Aos.ToString("HH:mm", Fmt.Ic) + " → " + p.Los.ToString("HH:mm", Fmt.Ic)
                + " UTC · max " + p.MaxElDeg.ToString("0", Fmt.Ic) + "° · "
                + p.AosAzDeg.ToString("0", Fmt.Ic) + "° → " + p.LosAzDeg.ToString("0", Fmt.Ic) + "° · "
                + Fmt.Minutes((int)Math.Round(p.Duration.TotalMinutes));
            return new PassRow(text, p.Aos <= now);
        }).ToList();
        // The pass list is rebuilt only when a row's text or in-progress flag changes, which
        // happens about once a minute, not on every tick.
        if (items.Count != Passes.Count || items.Where((r, i) => !Passes[i].Equals(r)).Any())
        {
            Passes.Clear();
            foreach (var r in items) Passes.Add(r);
        }

        // Pass track (azimuth, elevation) for the sky plot, with the window's own title line.
        var trackPass = _passes.FirstOrDefault(p => p.Los > now);
        // The track is recomputed only when the current pass changes, keyed by its AOS, not every
        // second.
        if (trackPass != null && _observer != null && (PassTrack == null || _trackFor != trackPass.Aos))
        {
            var pts = new List<Point>();
            // One sample every 15 seconds; a 10-minute pass gives 41 points, both ends included.
            for (var t = trackPass.Aos; t <= trackPass.Los; t = t.AddSeconds(15))
            {
                var lk = SatGeo.Look(sat.Model, _observer, t);
                // Elevation is clamped at 0 so samples near AOS and LOS sit on the horizon ring
                // instead of below it.
                if (lk.Ok) pts.Add(new Point(lk.AzDeg, Math.Max(0, lk.ElDeg)));
            }
            PassTrack = pts;
            _trackFor = trackPass.Aos;
            PassTitle = trackPass.Aos <= now ? Lang.getText("SatWindow", "PassNow", "Pass in progress")
                : Lang.formatText("SatWindow", "PassNext", "Next pass {0} UTC", trackPass.Aos.ToString("HH:mm", Fmt.Ic));
        }
        else if (trackPass == null) { PassTrack = null; PassTitle = _observer == null ? "" : Lang.getText("SatWindow", "NoPass", "No pass within 24 h"); }
    }

    /// <summary>A TimeSpan as the window shows it: m:ss, or "2 h 5 min" from an hour up (Lang "Rows").</summary>
    private static string Span(TimeSpan t) =>
        t.TotalHours >= 1
            ? Lang.formatText("Rows", "HoursMinutes", "{0} h {1} min", (int)t.TotalHours, t.Minutes.ToString("00", Fmt.Ic))
            : $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    /// <summary>
    /// Stopping the timer ends the once-a-second updates.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
