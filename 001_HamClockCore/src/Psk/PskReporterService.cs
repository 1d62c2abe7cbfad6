using System.Text.Json;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Psk;

/// <summary>
/// Połączenie z PSKReporterem na żywo (MQTT, publiczny serwer mqtt.pskreporter.info) i bufor ostatnich
/// odbiorów i moich transmisji. Reszta programu dostaje spoty przez zdarzenie <see cref="SpotReceived"/>.
///
/// Subskrybujemy topiki, w których mój znak jest nadawcą albo odbiorcą; rozbicie po pasmach i trybach robi
/// serwer. Dla znaku z ukośnikiem subskrybujemy i pełny znak (z kropkami zamiast ukośników), i bazowy.
/// </summary>
public sealed class PskReporterService : IAsyncDisposable
{
    public const string Host = "mqtt.pskreporter.info";
    public const int Port = 1883;

    /// <summary>Adres brokera — domyślnie publiczny serwer; program bierze go z ini ([PSK] HOST/PORT).</summary>
    public string BrokerHost { get; set; } = Host;
    public int BrokerPort { get; set; } = Port;

    private readonly Lock _sync = new();
    private readonly List<PskSpot> _spots = [];
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private string _call = "";
    private volatile bool _connected;
    private volatile string _status = Lang.getText("Psk", "Off", "Off");

    /// <summary>Jak długo zostawiamy spoty w buforze, zanim zaczną znikać z listy.</summary>
    public TimeSpan Retention { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>Tekst stanu połączenia do wyświetlenia.</summary>
    public string StatusText => _status;
    public bool IsConnected => _connected;
    public string Callsign => _call;

    /// <summary>Nowy spot — z wątku sieciowego; subskrybent (UI) sam robi marshal na swój wątek.</summary>
    public event Action<PskSpot>? SpotReceived;

    /// <summary>Zmiana stanu połączenia/statusu; z wątku sieciowego.</summary>
    public event Action? StateChanged;

    /// <summary>Kopia okna (przycięta o retencję) — do panelu i liczników.</summary>
    public IReadOnlyList<PskSpot> Snapshot()
    {
        using var _ = _sync.EnterScope();
        Prune();
        return [.. _spots.OrderByDescending(s => s.TimeUtc)];
    }

    /// <summary>Połącz (albo przepisz na nowy callsign); pusty/za krótki call = rozłącz i wyczyść.</summary>
    public async Task StartAsync(string callsign)
    {
        var call = (callsign ?? "").Trim().ToUpperInvariant();
        // _call is stored already trimmed and upper-cased, so passing the same call with other
        // spacing or case keeps the running connection.
        if (call == _call && _loop is { IsCompleted: false })
            return;                                            // to samo i już chodzi — nie zrywaj połączenia
        // The old loop is cancelled before _call changes and the buffer is cleared.
        await StopAsync().ConfigureAwait(false);
        _call = call;
        lock (_sync)
            _spots.Clear();
        // An empty call or one shorter than three characters leaves the service stopped, with an
        // empty buffer and a prompt as status.
        if (call.Length < 3)
        {
            SetStatus(false, Lang.getText("Psk", "SetCallPsk", "Set your callsign to see the PSKReporter reports"));
            return;
        }
        var cts = new CancellationTokenSource();
        _cts = cts;
        // The loop watches the token of its own local source, so StopAsync setting _cts to null
        // later does not change what it observes.
        _loop = Task.Run(() => RunAsync(call, cts.Token));
    }

    public async Task StopAsync()
    {
        var cts = _cts;
        _cts = null;
        if (cts is null)
            return;
        await cts.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
            try
            {
                // Waits at most 3 s; a timeout or a fault from the loop is swallowed, so the
                // source is always disposed and the status always set to Off.
                await _loop.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            catch { /* loop sam robi swoje czyszczenie; nie czekaj na zawsze */ }
        cts.Dispose();
        SetStatus(false, Lang.getText("Psk", "Off", "Off"));
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>Topiki, w których znak jest nadawcą albo odbiorcą — dla pełnego i bazowego znaku.</summary>
    internal static string[] Topics(string call)
        => [.. new[] { call.Replace('/', '.'), BaseCall(call) }.Distinct()
            .SelectMany(c => new[] { "pskr/filter/v2/+/+/" + c + "/#", "pskr/filter/v2/+/+/+/" + c + "/#" })];

    /// <summary>Bazowy znak ze znaku z ukośnikiem — najdłuższy człon.</summary>
    private static string BaseCall(string call)
    {
        var c = (call ?? "").Trim().ToUpperInvariant();
        if (!c.Contains('/'))
            return c;
        // Ties keep the first longest part. Example: "SP/DL1ABC/P" gives "DL1ABC". A call made
        // only of slashes has no parts and comes back unchanged.
        return c.Split('/', StringSplitOptions.RemoveEmptyEntries).OrderByDescending(p => p.Length).FirstOrDefault() ?? c;
    }

    private async Task RunAsync(string call, CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            // Records when this attempt began, so a connection that lasted a while can reset the
            // backoff.
            var started = DateTime.UtcNow;
            try
            {
                SetStatus(false, Lang.getText("Psk", "Connecting", "Connecting to PSKReporter…"));
                // A new client is created and disposed on every attempt, so no state survives a
                // reconnect.
                await using var mqtt = new MiniMqttClient { KeepAliveSeconds = 60 };
                mqtt.MessageReceived += (topic, payload) => OnMessage(topic, payload.Span);
                // clientId z bazowego znaku i losowej końcówki
                await mqtt.ConnectAsync(BrokerHost, BrokerPort, $"hamclock-{BaseCall(call).ToLowerInvariant()}-{Random.Shared.Next(1000, 9999)}", ct).ConfigureAwait(false);
                await mqtt.SubscribeAsync(Topics(call), ct).ConfigureAwait(false);
                SetStatus(true, Lang.getText("Psk", "Live", "PSKReporter live (MQTT)"));
                await mqtt.RunAsync(ct).ConfigureAwait(false); // wraca tylko przez rozłączenie / stop
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Add("PSKReporter MQTT: " + ex.Message);
            }
            if (ct.IsCancellationRequested)
                break;
            // połączenie trzymało dłużej niż 2 minuty — zerujemy licznik, sporadyczne zerwanie nie wydłuża przerwy
            if (DateTime.UtcNow - started > TimeSpan.FromMinutes(2))
                attempt = 0;
            // The shift is capped at 6, giving 5, 10, 20, 40, 80, 160, then 300 s for every later
            // attempt, since 5 × 64 = 320 is cut to 300.
            var backoff = Math.Min(300, 5 * (1 << Math.Min(attempt++, 6)));
            SetStatus(false, Lang.formatText("Psk", "Retry", "PSKReporter disconnected - retrying in {0} s", backoff));
            try { await Task.Delay(TimeSpan.FromSeconds(backoff), ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
        }
    }

    private void OnMessage(string topic, ReadOnlySpan<byte> payload)
    {
        PskSpot spot;
        try
        {
            var reader = new Utf8JsonReader(payload);
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            var sc = Str(root, "sc").ToUpperInvariant();
            var rc = Str(root, "rc").ToUpperInvariant();
            // Base calls are compared, so a spot sent by a portable form of my call still counts
            // as HeardMe.
            var dir = BaseCall(sc) == BaseCall(_call) ? PskDirection.HeardMe : PskDirection.IHeard;
            var t = Long(root, "t");
            spot = new PskSpot(
                dir,
                t > 0 ? DateTime.UnixEpoch.AddSeconds(t) : DateTime.UtcNow,
                sc, Str(root, "sl"), rc, Str(root, "rl"),
                Long(root, "f"), Str(root, "md"),
                (int)Long(root, "rp"), Str(root, "b"));
        }
        catch
        {
            return;                                            // payload nie-JSON — pomijamy
        }
        lock (_sync)
        {
            // kolejny odbiór tej samej drogi (kto–kogo–pasmo–tryb) to aktualizacja, nie nowa linia
            var same = _spots.FindIndex(s => s.SenderCall == spot.SenderCall
                && s.ReceiverCall == spot.ReceiverCall && s.Band == spot.Band && s.Mode == spot.Mode);
            if (same >= 0)
                _spots[same] = spot;
            else
                _spots.Add(spot);
            // Old spots are only pruned here once the list passes 3000, or in Snapshot; if all of
            // them are within Retention the count stays above 3000.
            if (_spots.Count > 3000)
                Prune();
        }
        try
        {
            // Raised after the lock is released, so a slow handler does not hold up Snapshot; a
            // handler exception is logged and does not break message handling.
            SpotReceived?.Invoke(spot);
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "PSKReporter SpotReceived");
        }
    }

    private void Prune()
    {
        var limit = DateTime.UtcNow - Retention;
        _spots.RemoveAll(s => s.TimeUtc < limit);
    }

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText())
            : "";

    private static long Long(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null)
            return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n))
            return n;
        // Fractional numbers are truncated toward zero, e.g. 7.9 gives 7.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d))
            return (long)d;
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out n) ? n : 0;
    }

    private void SetStatus(bool connected, string text)
    {
        // Both fields are set before StateChanged fires, so handlers read the new values.
        _connected = connected;
        _status = text;
        try
        {
            StateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "PSKReporter StateChanged");
        }
    }
}
