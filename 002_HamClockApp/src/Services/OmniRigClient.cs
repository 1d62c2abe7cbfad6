/*
 * Links HamClock to a radio through the OmniRig COM server: it reads frequency, mode and transmit
 * state, and it tunes the radio on request. StartAsync starts one background STA thread. That
 * thread connects, runs any queued tuning jobs, polls the rig, then waits up to 500 ms or until
 * woken. TuneAsync does not touch COM; it enqueues a closure, and the thread completes the
 * returned task. Results leave through SetStatus, which raises Changed only when something
 * differs. After a stop, the next start waits for the old thread to end.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using HamClock.Core.Infrastructure;
using HamClock.Core.Rig;
using CoreLang = HamClock.Core.Infrastructure.Lang;

namespace HamClock.App.Services;

/// <summary>
/// OmniRig 1.x (COM) - radio skonfigurowane w OmniRig.exe (OmniRig rozmawia z radiem).
/// Odczyt częstotliwości/trybu/nadawania do HamClocka i strojenie radia.
///
/// Wywołania COM idą po kolei w osobnym wątku STA: pollowanie co 500 ms oraz kolejka poleceń strojenia.
/// Jedna instancja klienta obsługuje jeden RigNo (Rig1 albo Rig2).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class OmniRigClient : IRigLink, IAsyncDisposable
{
    // PM_* (Params OR'owane) z OmniRig.pas
    private const int PmFreq = 0x02, PmFreqA = 0x04, PmFreqB = 0x08;
    /// <summary>
    /// Vfo codes are matched by equality in Poll, not tested as bits.
    /// </summary>
    private const int PmVfoAA = 0x80, PmVfoAB = 0x100, PmVfoBA = 0x200, PmVfoBB = 0x400;
    private const int PmVfoA = 0x0800, PmVfoB = 0x1000;
    private const int PmTx = 0x400000;
    /// <summary>
    /// FromOmniRig matches the whole Mode value, so a value with several of these bits set maps to
    /// Unknown.
    /// </summary>
    private const int PmCwU = 0x800000, PmCwL = 0x1000000, PmSsbU = 0x2000000, PmSsbL = 0x4000000;
    private const int PmDigU = 0x8000000, PmDigL = 0x10000000, PmAm = 0x20000000, PmFm = 0x40000000;
    /// <summary>
    /// Any other Status value makes Poll report the radio as not responding and skip reading.
    /// </summary>
    private const int StOnline = 4;

    private readonly int _rigNo;
    private Thread? _thread;
    private Thread? _previous;                     // wątek zatrzymany ostatnio - nowy czeka na jego koniec
    private volatile bool _stop;
    private object? _omni, _rig;
    private volatile bool _connected, _notInstalled;
    private int _readable, _writeable;             // PM_* z RigParams
    private bool _vfoB;                            // z ostatniego pollowania - do strojenia bez odczytu Vfo
    private static object? _dialogOmni;            // oddzielna instancja na okno ustawień OmniRiga

    /// <summary>
    /// Filled by TuneAsync and drained only on the OmniRig thread, before each poll.
    /// </summary>
    private readonly ConcurrentQueue<Action> _queue = new();
    /// <summary>
    /// A Set ends the current 500 ms or 15 s wait early, for a stop or a new tuning job.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);

    private volatile string _status = CoreLang.globalText("Stopped", "Zatrzymany");
    private volatile string _rigType = "";
    /// <summary>
    /// Replaced as a whole by SetStatus, and compared with != to decide whether Changed fires.
    /// </summary>
    private RigState _state = RigState.None;

    /// <summary>
    /// Any value other than 2, including 0 or negatives, selects Rig1.
    /// </summary>
    public OmniRigClient(int rigNo) => _rigNo = rigNo == 2 ? 2 : 1;

    public string Name => $"OmniRig Rig{_rigNo}" + (_rigType.Length > 0 ? " " + _rigType : "");
    public bool IsConnected => _connected;
    public string StatusText => _status;
    public RigState State => _state;
    public event Action<IRigLink>? Changed;

    /// <summary>
    /// Does nothing while a thread exists. The new thread joins the previous one inside its lambda,
    /// so StartAsync does not block and the two threads never drive COM at once.
    /// </summary>
    public Task StartAsync()
    {
        if (_thread is not null) return Task.CompletedTask;
        _stop = false;
        var prev = _previous;
        _thread = new Thread(() => { prev?.Join(); ThreadMain(); }) { IsBackground = true, Name = "OmniRig" };
        // Must be set before Start, because COM objects created on the thread live in its
        // apartment.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Setting _stop and waking the thread ends its wait at once. The returned task waits at most 2
    /// s; if Join times out, it completes while the thread is still finishing a COM call.
    /// </summary>
    public Task StopAsync()
    {
        _stop = true;
        _wake.Set();
        var t = _thread;
        _thread = null;
        if (t is not null) _previous = t;
        return t is null ? Task.CompletedTask : Task.Run(() => t.Join(2000));
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    // ---- wątek OmniRiga ----

    private void ThreadMain()
    {
        int failures = 0;
        // The identity check ends a replaced thread even when a quick restart has reset _stop to
        // false.
        while (!_stop && Volatile.Read(ref _thread) == Thread.CurrentThread)
        {
            // When a connect fails, the thread retries every 15 s unless it is woken sooner.
            if (_rig is null && !Connect())
            {
                if (_notInstalled) return;                     // brak OmniRiga: nie ma po co pytać
                _wake.WaitOne(15000);
                continue;
            }
            // A failing job is logged and does not stop the jobs after it or the poll.
            while (_queue.TryDequeue(out var job))
                try { job(); }
                catch (Exception e) { Log.Add($"{Name}: polecenie - {e.Message}"); }
            try
            {
                Poll();
                failures = 0;
            }
            catch (Exception e)
            {
                // The COM objects are dropped after three failed polls in a row; the next pass
                // then reconnects. A single good poll resets the count.
                if (++failures >= 3)
                {
                    Log.Add($"{Name}: utrata połączenia - {e.Message}");
                    Release();
                    SetStatus(false, CoreLang.getText("Rig", "OmniRigNotResponding",
                        "OmniRig is not responding - reconnecting"), RigState.None);
                }
            }
            _wake.WaitOne(500);
        }
        Release();
    }

    private bool Connect()
    {
        try
        {
            // A null lookup means the ProgID is not registered. The thread then ends instead of
            // retrying.
            var t = Type.GetTypeFromProgID("OmniRig.OmniRigX");          // CoClass OmniRigX -> IOmniRigX
            if (t is null)
            {
                _notInstalled = true;
                SetStatus(false, CoreLang.getText("Rig", "OmniRigNotInstalled",
                    "OmniRig is not installed (select rigctld in HamClock or install OmniRig)"), RigState.None);
                return false;
            }
            // All later access is late-bound, through Get and Set.
            _omni = Activator.CreateInstance(t);
            _rig = _omni is null ? null : Get(_omni, _rigNo == 2 ? "Rig2" : "Rig1");
            if (_rig is null) throw new InvalidOperationException($"brak obiektu Rig{_rigNo}");
            // The capability masks are read here and refreshed on every online poll.
            _readable = ToInt(Get(_rig, "ReadableParams"));
            _writeable = ToInt(Get(_rig, "WriteableParams"));
            _rigType = Get(_rig, "RigType") as string ?? "";
            Log.Add(Name + ": połączono z OmniRig");
            return true;
        }
        catch (Exception e)
        {
            // Drops a partly built connection so the next attempt starts clean.
            Release();
            SetStatus(false, "OmniRig: " + e.Message, RigState.None);
            return false;
        }
    }

    private void Release()
    {
        try
        {
            // Errors are swallowed so the fields below are always cleared.
            if (_rig is not null) Marshal.FinalReleaseComObject(_rig);
            if (_omni is not null) Marshal.FinalReleaseComObject(_omni);
        }
        catch { }
        _rig = null; _omni = null;
        // This does not raise Changed; callers that must inform listeners call SetStatus
        // afterwards.
        _connected = false;
    }

    // ---- Poll / Tune (tylko wątek OmniRiga) ----

    private void Poll()
    {
        var rig = _rig!;
        int status = ToInt(Get(rig, "Status"));
        if (status != StOnline)
        {
            var msg = Get(rig, "StatusStr") as string ?? "";
            SetStatus(false, $"{Name}: " + (msg.Length > 0 ? msg
                : CoreLang.getText("Rig", "RadioNotResponding", "the radio is not responding")), RigState.None);
            return;
        }
        _readable = ToInt(Get(rig, "ReadableParams"));
        _writeable = ToInt(Get(rig, "WriteableParams"));
        _rigType = Get(rig, "RigType") as string ?? _rigType;

        int vfo = ToInt(Get(rig, "Vfo"));
        // Only the three B-first codes count as VFO B; any other value, including 0, counts as A.
        _vfoB = vfo is PmVfoB or PmVfoBA or PmVfoBB;
        // The VFO-specific property is read only when its PM bit is readable; otherwise Freq is
        // read. Example: with _vfoB true and PmFreqB missing from _readable, Freq is read.
        long hz = _vfoB && Readable(PmFreqB) ? ToInt(Get(rig, "FreqB"))
                : !_vfoB && Readable(PmFreqA) ? ToInt(Get(rig, "FreqA"))
                : ToInt(Get(rig, "Freq"));
        // Second chance when the chosen property gave 0 or less, such as a null converted by
        // ToInt.
        if (hz <= 0 && Readable(PmFreq)) hz = ToInt(Get(rig, "Freq"));

        var (mode, data) = FromOmniRig(ToInt(Get(rig, "Mode")));
        bool tx = ToInt(Get(rig, "Tx")) == PmTx;
        SetStatus(true, CoreLang.formatText("Rig", "Connected", "Connected: {0}", Name),
            new RigState(hz, mode, data, tx, Name));
    }

    private bool Readable(int p) => (_readable & p) != 0;
    private bool Writeable(int p) => (_writeable & p) != 0;

    /// <summary>
    /// Rejects a frequency that is not positive or that exceeds int.MaxValue (about 2.147 GHz),
    /// because OmniRig properties are set as int. RunContinuationsAsynchronously keeps awaiting
    /// code off the OmniRig thread.
    /// </summary>
    public Task<bool> TuneAsync(long frequencyHz, RigMode mode, bool data)
    {
        if (!_connected || frequencyHz <= 0 || frequencyHz > int.MaxValue) return Task.FromResult(false);
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Enqueue(() =>
        {
            var rig = _rig;
            if (rig is null) { tcs.TrySetResult(false); return; }
            try
            {
                // tryb tylko jak faktycznie inny niż bieżący
                int? m = ToOmniRig(mode, data, frequencyHz);
                // Compares against the last polled state. Example: a USB tune with data set, while
                // the poll showed USB without data, writes PmDigU. A null result (Unknown mode)
                // leaves the mode untouched.
                if (m is { } mm && (mode != _state.Mode || data != _state.Data))
                    Set(rig, "Mode", mm);
                // The VFO comes from the last poll, and the write follows the same A, B, Freq
                // fallback as reading.
                if (_vfoB && Writeable(PmFreqB)) Set(rig, "FreqB", (int)frequencyHz);
                else if (!_vfoB && Writeable(PmFreqA)) Set(rig, "FreqA", (int)frequencyHz);
                else Set(rig, "Freq", (int)frequencyHz);
                tcs.TrySetResult(true);
            }
            catch (Exception e) { Log.Add($"{Name}: strojenie - {e.Message}"); tcs.TrySetResult(false); }
        });
        _wake.Set();
        return tcs.Task;
    }

    /// <summary>
    /// The DIG modes map to USB or LSB with the data flag set.
    /// </summary>
    private static (RigMode, bool) FromOmniRig(int m) => m switch
    {
        PmSsbU => (RigMode.USB, false),
        PmSsbL => (RigMode.LSB, false),
        PmCwU => (RigMode.CW, false),
        PmCwL => (RigMode.CWR, false),
        PmDigU => (RigMode.USB, true),
        PmDigL => (RigMode.LSB, true),
        PmAm => (RigMode.AM, false),
        PmFm => (RigMode.FM, false),
        _ => (RigMode.Unknown, false),
    };

    /// <summary>
    /// The inverse of FromOmniRig: every mapped mode round-trips. The hz argument does not affect
    /// the result.
    /// </summary>
    private static int? ToOmniRig(RigMode mode, bool data, long hz) => mode switch
    {
        RigMode.USB => data ? PmDigU : PmSsbU,
        RigMode.LSB => data ? PmDigL : PmSsbL,
        RigMode.CW => PmCwU,
        RigMode.CWR => PmCwL,
        RigMode.AM => PmAm,
        RigMode.FM => PmFm,
        _ => null,
    };

    /// <summary>Okno ustawień OmniRiga - osobna instancja obiektu COM.</summary>
    public static void ShowDialog()
    {
        try
        {
            // Runs on the caller's thread, not the OmniRig thread. The instance is created on the
            // first call and reused for later calls.
            if (_dialogOmni is null)
            {
                var t = Type.GetTypeFromProgID("OmniRig.OmniRigX");
                if (t is null) return;
                _dialogOmni = Activator.CreateInstance(t);
            }
            if (_dialogOmni is not null) Set(_dialogOmni, "DialogVisible", true);
        }
        catch (Exception e) { Log.AddException(e, "OmniRig - okno ustawień"); }
    }

    // ---- COM ----

    private static object? Get(object o, string name) =>
        o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null);

    /// <summary>
    /// Passes the value as the single argument of the property setter.
    /// </summary>
    private static void Set(object o, string name, object value) =>
        o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new[] { value });

    /// <summary>
    /// A long is truncated to int, and null gives 0. A value that cannot be converted throws, and
    /// inside Poll that counts toward the three-failure limit.
    /// </summary>
    private static int ToInt(object? v) => v switch
    {
        int i => i,
        long l => (int)l,
        short s => s,
        Enum e => Convert.ToInt32(e),
        null => 0,
        _ => Convert.ToInt32(v),
    };

    /// <summary>
    /// Called only on the OmniRig thread, so Changed handlers run there. Handler exceptions are
    /// logged rather than propagated, so they never count as poll failures.
    /// </summary>
    private void SetStatus(bool connected, string text, RigState state)
    {
        bool changed = _connected != connected || _status != text || state != _state;
        _connected = connected; _status = text; _state = state;
        if (changed) try { Changed?.Invoke(this); } catch (Exception e) { Log.AddException(e, "OmniRig Changed"); }
    }
}
