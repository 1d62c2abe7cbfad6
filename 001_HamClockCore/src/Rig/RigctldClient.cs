/*
 * Keeps a TCP connection to a rigctld server, polls it for frequency, mode and PTT, and publishes
 * the result as a RigState through the Changed event. StartAsync launches RunAsync on a background
 * task, which connects, polls every PollInterval and reconnects with a growing delay after any
 * failure. GET queries (AskAsync) and SET commands (SetAsync) share one reader/writer pair, and
 * the _io semaphore keeps each command paired with its own reply. TuneAsync can be called from
 * other threads while the loop runs. StopAsync cancels the loop, closes the socket and waits
 * briefly for the loop to end.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Rig;

/// <summary>
/// Klient rigctld (NET rigctl Hamlib, domyślnie port 4532). Odczytuje częstotliwość, emisję
/// i stan nadawania, a na żądanie ustawia częstotliwość i emisję.
///
/// Zwykłe TCP: komendy są zakończone nową linią, komenda GET zwraca wartości w kolejnych
/// liniach, komenda SET zwraca „RPRT x”, gdzie 0 oznacza sukces.
/// </summary>
public sealed class RigctldClient : IRigLink, IAsyncDisposable
{
    private readonly string _host;
    private readonly int _port;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    private TcpClient? _tcp;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    /// <summary>
    /// Volatile because TuneAsync reads it from callers' threads while the loop sets it.
    /// </summary>
    private volatile bool _connected;

    /// <summary>jedna komenda naraz — rigctld odpowiada na polecenia po kolei</summary>
    private readonly SemaphoreSlim _io = new(1, 1);

    private volatile string _status = "Zatrzymany";
    /// <summary>
    /// Always replaced as a whole record, so record equality in PollAsync can tell whether anything
    /// actually changed.
    /// </summary>
    private RigState _state = RigState.None;

    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(1500);

    public event Action<IRigLink>? Changed;

    public RigctldClient(string host, int port)
    {
        _host = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();
        // Out-of-range ports fall back to the rigctld default, e.g. 0 or 70000 both give 4532.
        _port = port is > 0 and < 65536 ? port : 4532;
    }

    public string Name => $"rigctld {_host}:{_port}";
    public bool IsConnected => _connected;
    public string StatusText => _status;
    public RigState State => _state;

    public Task StartAsync()
    {
        // Calling StartAsync again does nothing while a loop is running; once the loop has
        // finished, a new one can start.
        if (_loop is { IsCompleted: false })
            return Task.CompletedTask;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _loop = Task.Run(() => RunAsync(cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        var cts = _cts;
        // _cts is cleared before awaiting, so a second StopAsync returns at once.
        _cts = null;
        if (cts is null)
            return;
        await cts.CancelAsync().ConfigureAwait(false);
        // Disposing the socket also ends reads still waiting on it.
        Close();
        if (_loop is not null)
        {
            // Waits at most 3 s; a timeout or fault from the loop is swallowed so stopping always
            // finishes.
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
            catch { /* ignorowane */ }
        }
        cts.Dispose();
        SetStatus(false, Lang.globalText("Stopped", "Zatrzymany"));
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    // ------------------------------------------------------------- pętla

    private async Task RunAsync(CancellationToken ct)
    {
        // Failed attempts since the last successful connect; it sets the retry delay and limits
        // logging to the first error.
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                SetStatus(false, Lang.formatText("Rig", "Connecting", "Connecting to {0}…", Name));
                var tcp = new TcpClient { NoDelay = true };
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(5000);
                    await tcp.ConnectAsync(_host, _port, timeout.Token).ConfigureAwait(false);
                }

                var stream = tcp.GetStream();
                // Fields are set only after the connect succeeds, so AskAsync and SetAsync see
                // null until then.
                _tcp = tcp;
                _reader = new StreamReader(stream, Encoding.ASCII);
                _writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\n", AutoFlush = true };

                attempt = 0;
                SetStatus(true, Lang.formatText("Rig", "Connected", "Connected: {0}", Name));

                // PTT odczytywany co drugi cykl, częstotliwość i tryb w każdym
                var tick = 0;
                while (!ct.IsCancellationRequested)
                {
                    // tick 0, 2, 4 ask for PTT and tick 1, 3 do not, so with the default 1500 ms
                    // PTT is read every 3 s.
                    await PollAsync(tick++ % 2 == 0, ct).ConfigureAwait(false);
                    await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the loop's own token ends the loop; other failures fall
                // through to reconnect.
                break;
            }
            catch (Exception ex)
            {
                // Only the first error of a failure streak is logged, so a radio that stays
                // offline does not flood the log.
                if (attempt == 0)
                    Log.Add($"{Name}: {ex.Message}");
            }

            Close();
            if (ct.IsCancellationRequested)
                break;
            // Delay grows by 3 s per failure and is capped at 30 s: attempt 0 gives 3 s, 1 gives 6
            // s, 9 and above give 30 s.
            var wait = Math.Min(30, 3 + (3 * attempt++));
            SetStatus(false, Lang.formatText("Rig", "Retry", "No connection to {0} - retrying in {1} s", Name, wait));
            try { await Task.Delay(TimeSpan.FromSeconds(wait), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task PollAsync(bool withPtt, CancellationToken ct)
    {
        // f -> częstotliwość w Hz; m -> rigctl w dwóch liniach: tryb i szerokość filtru
        var f = await AskAsync("f", 1, ct).ConfigureAwait(false);
        var m = await AskAsync("m", 2, ct).ConfigureAwait(false);
        var t = withPtt ? await AskAsync("t", 1, ct).ConfigureAwait(false) : null;

        // An empty or unparsable reply keeps the previous frequency, e.g. "14074000.000000"
        // becomes 14074000.
        var freq = f.Length > 0 && double.TryParse(f[0], NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? (long)Math.Round(v) : _state.FrequencyHz;
        var (mode, data) = m.Length > 0 ? RigModes.FromName(m[0]) : (_state.Mode, _state.Data);
        // When PTT was not asked this cycle, the last known transmit state is kept.
        var tx = t is { Length: > 0 } ? t[0].Trim() == "1" : _state.Transmitting;

        var next = new RigState(freq, mode, data, tx, Name);
        // Changed is raised only when some field differs, not on every poll.
        if (next != _state)
        {
            _state = next;
            Raise();
        }
    }

    /// <summary>
    /// Zapytanie GET: wysyła `cmd`, czyta `lines` linii odpowiedzi. Odpowiedź z błędem
    /// (RPRT N) zwraca pustą tablicę. Brak odpowiedzi w czasie kończy się wyjątkiem,
    /// po którym pętla zamyka połączenie i łączy się ponownie.
    /// </summary>
    private async Task<string[]> AskAsync(string cmd, int lines, CancellationToken ct)
    {
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var writer = _writer ?? throw new IOException("brak połączenia");
            var reader = _reader ?? throw new IOException("brak połączenia");
            await writer.WriteLineAsync(cmd.AsMemory(), ct).ConfigureAwait(false);
            var res = new List<string>(lines);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One 3 s budget covers all reply lines together, not each line.
            timeout.CancelAfter(3000);
            for (var i = 0; i < lines; i++)
            {
                var row = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false)
                          ?? throw new IOException("rigctld zamknął połączenie");
                // An RPRT line where data was expected means an error; the empty result makes
                // PollAsync keep its old values.
                if (row.StartsWith("RPRT", StringComparison.Ordinal))
                    return Array.Empty<string>();   // błąd — nie czytaj niczego więcej
                res.Add(row.Trim());
            }
            return res.ToArray();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timeout, unlike a caller's cancellation, becomes TimeoutException, which RunAsync
            // catches before closing and reconnecting.
            throw new TimeoutException("rigctld nie odpowiada");
        }
        finally
        {
            _io.Release();
        }
    }

    /// <summary>Komenda SET; zwraca true po RPRT 0.</summary>
    private async Task<bool> SetAsync(string cmd, CancellationToken ct)
    {
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var writer = _writer;
            var reader = _reader;
            if (writer is null || reader is null)
                return false;
            await writer.WriteLineAsync(cmd.AsMemory(), ct).ConfigureAwait(false);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(3000);
            var row = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
            // Only an exact "RPRT 0" counts as success; any other code, or a closed stream, gives
            // false.
            return row is not null && row.Trim() == "RPRT 0";
        }
        catch (Exception ex)
        {
            // SET failures are logged and reported as false without dropping the connection.
            Log.Add($"{Name}: {cmd} - {ex.Message}");
            return false;
        }
        finally
        {
            _io.Release();
        }
    }

    // ------------------------------------------------------------- IRigLink

    /// <summary>
    /// Ustawia częstotliwość i emisję (Hamlib: M &lt;tryb&gt; &lt;szerokość filtru&gt; — 0 = wartość
    /// domyślna radia).
    /// </summary>
    public async Task<bool> TuneAsync(long frequencyHz, RigMode mode, bool data)
    {
        if (!_connected || frequencyHz <= 0)
            return false;
        // Uses the loop's token, so StopAsync also cancels a tune in progress.
        var ct = _cts?.Token ?? CancellationToken.None;

        var ok = true;
        var name = RigModes.ToHamlib(mode, data);
        // The mode is sent only if it maps to a Hamlib name and differs from the current state;
        // filter width 0 leaves the radio's default.
        if (name.Length > 0 && (mode != _state.Mode || data != _state.Data))
            ok &= await SetAsync($"M {name} 0", ct).ConfigureAwait(false);

        // The frequency is always sent, even if the mode command failed; ok is true only if every
        // command sent succeeded.
        ok &= await SetAsync($"F {frequencyHz.ToString(CultureInfo.InvariantCulture)}", ct).ConfigureAwait(false);

        if (ok)
        {
            // The state is updated at once instead of waiting for the next poll; an Unknown mode
            // keeps the previous mode and Data flag.
            _state = _state with { FrequencyHz = frequencyHz, Mode = mode == RigMode.Unknown ? _state.Mode : mode,
                Data = mode == RigMode.Unknown ? _state.Data : data };
            Raise();
        }
        return ok;
    }

    // ------------------------------------------------------------- pomocnicze

    private void Close()
    {
        // Clearing this first makes TuneAsync return false while reconnecting.
        _connected = false;
        try { _tcp?.Dispose(); } catch { /* ignorowane */ }
        _tcp = null;
        _reader = null;
        _writer = null;
    }

    private void SetStatus(bool connected, string text)
    {
        // Compared before overwriting, so Changed fires only when the connection flag or text
        // actually changes.
        var changed = _connected != connected || _status != text;
        _connected = connected;
        _status = text;
        // Losing the connection clears the state so consumers do not keep showing a stale
        // frequency.
        if (!connected && _state != RigState.None)
            _state = RigState.None;
        if (changed)
            Raise();
    }

    private void Raise()
    {
        // Handler exceptions are logged so they cannot break the polling loop or a tune call.
        try { Changed?.Invoke(this); }
        catch (Exception e) { Log.AddException(e, "rigctld Changed"); }
    }
}
