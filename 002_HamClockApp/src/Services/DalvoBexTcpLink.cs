/*
 * Connects as a TCP client to a server that pairs machines by key, keeps a local mirror of a fixed
 * set of its files, and passes the server's commands on to the app through one callback. LoopAsync
 * reconnects every 5 s and runs SessionAsync for each connection. SessionAsync first completes a
 * HELLO exchange, proven by an HMAC or by waiting for the server to approve, then reads lines and
 * hands each to HandleAsync. CONFIG lists and FILE blocks update the mirror, and
 * FinishConfigIfDone reports the result once no requested file is still outstanding. A keep-alive
 * task sends PINGs and drops a silent link, while Send serializes writes from all these threads
 * onto the shared stream.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using HamClock.Core.Infrastructure;

namespace HamClock.App.Services;

/// <summary>
/// Klient TCP do Rig and Log: powitanie (HELLO + HMAC albo prośba o zezwolenie), lokalna kopia
/// plików konfiguracji i dziennika, utrzymanie połączenia (PING/PONG) oraz polecenia z zewnątrz.
/// </summary>
public sealed class DalvoBexTcpLink : IDisposable
{
    public const int DefaultPort = 52250;
    private const int Protocol = 2;
    /// <summary>
    /// Longest line LineReader accepts, checked as the line grows; a longer line throws and ends
    /// the session.
    /// </summary>
    private const int MaxLine = 1048576;
    /// <summary>
    /// Upper bound of 64 MiB on both the packed and the unpacked size declared in a FILE header.
    /// </summary>
    private const long MaxFile = 67108864L;

    private static readonly TimeSpan PingAfter = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DeadAfter = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The only names the mirror accepts, as they appear on the wire; a '/' is turned into the
    /// local separator by LocalPath.
    /// </summary>
    private static readonly string[] KnownFiles =
    [
        "DalvoBex.ini", "logBook.csv", "Config_UDP_hub.ini",
        "SAT/transponders.csv", "SAT/satellites_user.csv", "SAT/amateur.tle"
    ];

    private readonly string _host;
    private readonly int _port;
    private readonly string _clientId;
    private readonly Action<string, string> _command;
    /// <summary>
    /// Pairing key for the HMAC proof; it is replaced by PAIRED and cleared by ERR AUTH.
    /// </summary>
    private byte[]? _key;
    /// <summary>
    /// Stream of the current connection, or null between connections; Send throws while it is null.
    /// </summary>
    private NetworkStream? _stream;
    /// <summary>
    /// Set when the server refuses pairing; it stops the reconnect loop until a new link is
    /// created.
    /// </summary>
    private bool _denied;
    /// <summary>
    /// True after WAIT APPROVAL, so the next handshake read gets a 75 s limit.
    /// </summary>
    private bool _waiting;
    /// <summary>
    /// Single pending spot request, completed by SPOT_RESULT or by the loop's cleanup after a
    /// disconnect.
    /// </summary>
    private TaskCompletionSource<string>? _spot;
    private DateTime _lastSent;
    private DateTime _lastReceived;
    private bool _changedConfig;
    private bool _changedLogbook;
    private readonly CancellationTokenSource _life = new();
    private readonly Lock _sendSync = new();
    /// <summary>
    /// True until the first complete file sync of a session, which always counts as a config
    /// change.
    /// </summary>
    private bool _firstConfig = true;
    /// <summary>
    /// Files requested with GET that have not yet arrived or failed; FinishConfigIfDone waits until
    /// this is empty.
    /// </summary>
    private readonly HashSet<string> _pending = new(StringComparer.Ordinal);

    public DalvoBexTcpLink(string host, int port, string clientId, byte[]? key, Action<string, string> command)
    {
        _host = host;
        _port = port;
        _clientId = clientId;
        _key = key;
        _command = command;
        MirrorDir = MirrorDirFor(host, port);
        // Creates the SAT subfolder as well, because some known files live there.
        Directory.CreateDirectory(Path.Combine(MirrorDir, "SAT"));
    }

    public string Status { get; private set; } = "";

    public string MirrorDir { get; }

    public string IniPath => Path.Combine(MirrorDir, "DalvoBex.ini");

    public string LogbookPath => Path.Combine(MirrorDir, "logBook.csv");

    public string Address => _host + ":" + _port.ToString(CultureInfo.InvariantCulture);

    public bool IsConnected { get; private set; }

    public bool Denied => _denied;

    public event Action<string>? KeyReceived;
    public event Action? StateChanged;

    /// <summary>Adres z argumentu --connect (pierwszeństwo) albo z ustawień; null, gdy połączenie TCP wyłączone.</summary>
    public static (string Host, int Port)? EndpointOf(AppSettings s, bool ignoreConnect = false)
    {
        // Example: "[::1]:7000" splits at the last colon, the brackets are trimmed to give host
        // "::1", and the port is 7000; "host:abc" keeps host "host" and falls back to DefaultPort.
        string? connect = InstanceLink.ConnectArg;
        if (connect is not null)
        {
            int colon = connect.LastIndexOf(':');
            string host = (colon > 0 ? connect[..colon] : connect).Trim().Trim('[', ']');
            int port = colon > 0
                && int.TryParse(connect[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int p)
                && p > 0 && p < 65536 ? p : DefaultPort;
            if (host.Length > 0) return (host, port);
        }
        // A --connect argument bypasses these settings; ignoreConnect skips only the DalvoBexTcp
        // switch.
        if (!s.DalvoBexEnabled || (!ignoreConnect && !s.DalvoBexTcp)) return null;
        string target = s.DalvoBexTcpTarget;
        if (target.Length <= 0) return null;
        return (target, s.DalvoBexTcpPort);
    }

    public static string MirrorDirFor(string host, int port) =>
        Path.Combine(AppPaths.Root, "CACHE", "DalvoBex", Safe(host) + "_" + port.ToString(CultureInfo.InvariantCulture));

    public void Start() => Task.Run(LoopAsync);

    /// <summary>
    /// Cancelling ends the loop, and closing the stream breaks any read that is still pending.
    /// </summary>
    public void Dispose()
    {
        _life.Cancel();
        try { _stream?.Close(); } catch { }
    }

    private static string MachineName()
    {
        // Tabs and line breaks are removed because the name is sent as a tab-separated field of a
        // newline-terminated line.
        string name = new string(Environment.MachineName.Where(c => c is not ('\t' or '\n' or '\r')).ToArray()).Trim();
        if (name.Length == 0) return "?";
        return name.Length <= 64 ? name : name[..64];
    }

    private static string Safe(string s) =>
        new string(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray());

    private void SetStatus(string s, bool connected)
    {
        // Does nothing when neither value changed, so repeated failures do not repeat log entries
        // or StateChanged events.
        if (Status == s && IsConnected == connected) return;
        Status = s;
        IsConnected = connected;
        Log.Add("Rig and Log TCP " + Address + ": " + s);
        StateChanged?.Invoke();
    }

    private async Task LoopAsync()
    {
        CancellationToken ct = _life.Token;
        while (!ct.IsCancellationRequested && !_denied)
        {
            try
            {
                try
                {
                    using var tcp = new TcpClient { NoDelay = true };
                    using (CancellationTokenSource connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // The linked source adds a 5 s connect limit; if it fires, ct is not
                        // cancelled, so the first catch does not match and the error goes to the
                        // status branch.
                        connectCts.CancelAfter(TimeSpan.FromSeconds(5));
                        await tcp.ConnectAsync(_host, _port, connectCts.Token).ConfigureAwait(false);
                    }
                    _stream = tcp.GetStream();
                    await SessionAsync(new LineReader(_stream), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only a cancellation from Dispose ends the loop; any other failure leads to a
                    // retry.
                    return;
                }
                catch (Exception ex)
                {
                    bool local = IsLocalHost(_host);
                    if (!local && IsNoAnswer(ex))
                    {
                        SetStatus(Lang.formatText("DalvoBex", "TcpNoAnswer2",
                            "no answer - check the firewall on the computer with Rig and Log (TCP {0}) and that Rig and Log accepts connections from the network - retry in 5 s",
                            _port), false);
                    }
                    else if (local && (ex as SocketException ?? ex.InnerException as SocketException)?.SocketErrorCode == SocketError.ConnectionRefused)
                    {
                        SetStatus(Lang.getText("DalvoBex", "TcpLocalNone",
                            "Rig and Log is not running (or its HamClock connection is off) - retry in 5 s"), false);
                    }
                    else
                    {
                        SetStatus(Lang.formatText("DalvoBex", "TcpNoServer", "no connection ({0}) - retry in 5 s", Describe(ex)), false);
                    }
                }
            }
            finally
            {
                _stream = null;
                _waiting = false;
                // Any spot request still waiting is answered at once instead of running into its 5
                // s timeout.
                _spot?.TrySetResult("ERR\tNOT_CONNECTED");
                if (IsConnected)
                    SetStatus(Lang.getText("DalvoBex", "TcpLost", "connection lost - retry in 5 s"), false);
            }
            // A DENIED handshake returns from SessionAsync without an exception, so the loop stops
            // here.
            if (_denied) return;
            try { await Task.Delay(RetryAfter, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private static bool IsLocalHost(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(host, out IPAddress? ip) && IPAddress.IsLoopback(ip));

    /// <summary>Brak odpowiedzi (zapora, zły adres) — w odróżnieniu od jawnej odmowy połączenia.</summary>
    private static bool IsNoAnswer(Exception ex) =>
        ex is OperationCanceledException
        || (ex as SocketException ?? ex.InnerException as SocketException)?.SocketErrorCode
            is SocketError.TimedOut or SocketError.NetworkUnreachable or SocketError.HostUnreachable;

    private static string Describe(Exception ex) => ex switch
    {
        SocketException se => se.SocketErrorCode.ToString(),
        IOException { InnerException: SocketException ie } => ie.SocketErrorCode.ToString(),
        _ => ex.Message
    };

    private async Task SessionAsync(LineReader r, CancellationToken ct)
    {
        string[]? hello = (await r.ReadLineAsync(ct).ConfigureAwait(false))?.Split('\t');
        // Expects at least six fields: marker, server name, protocol, server version, nonce in hex
        // and mode.
        if (hello is not ["HELLO", "DORRARO-DALVOBEX", var proto, var serverVersion, var nonceHex, var mode, ..])
            throw new IOException("brak HELLO serwera");
        if (proto != Protocol.ToString(CultureInfo.InvariantCulture))
            throw new IOException("protokół serwera " + proto + " (HamClock: " + Protocol.ToString() + ")");

        byte[] nonce = Convert.FromHexString(nonceHex);
        // The proof is the lowercase hex HMAC-SHA256 under the key of the nonce bytes followed by
        // the UTF-8 bytes of "HELLO" and the client id; "-" is sent when the server mode is not
        // KEY or no key is stored.
        string proof = mode == "KEY" && _key is not null
            ? Hex(HMACSHA256.HashData(_key.AsSpan(), [.. nonce, .. Encoding.UTF8.GetBytes("HELLO" + _clientId)]))
            : "-";
        Send(string.Join('\t', "HELLO", "DORRARO-HAMCLOCK", Protocol.ToString(CultureInfo.InvariantCulture),
            typeof(DalvoBexTcpLink).Assembly.GetName().Version?.ToString() ?? "", _clientId, proof, MachineName()));
        _lastSent = _lastReceived = DateTime.UtcNow;

        while (true)
        {
            string? reply;
            if (_waiting)
            {
                using CancellationTokenSource waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // While approval is pending, the server gets 75 s to send a line; if it does not,
                // the cancellation throws and the loop retries.
                waitCts.CancelAfter(TimeSpan.FromSeconds(75));
                reply = await r.ReadLineAsync(waitCts.Token).ConfigureAwait(false);
            }
            else
            {
                reply = await r.ReadLineAsync(ct).ConfigureAwait(false);
            }
            if (reply is null) throw new IOException("serwer zamknął połączenie przy powitaniu");

            string[] w = reply.Split('\t');
            if (w is ["PING", var pingArg, ..])
            {
                Send("PONG\t" + pingArg);
                continue;
            }
            if (w is ["WAIT", "APPROVAL", ..])
            {
                _waiting = true;
                SetStatus(Lang.formatText("DalvoBex", "TcpWaitApproval",
                    "waiting for permission in Rig and Log ({0}) - click “Allow” there", MachineName()), false);
                continue;
            }
            // The key arrives in Base64 and is at least 16 bytes; KeyReceived hands it on as hex
            // so the caller can store it, and the loop keeps waiting for OK HELLO.
            if (w is ["PAIRED", var keyText, ..])
            {
                byte[] key = Convert.FromBase64String(keyText);
                if (key.Length < 16) throw new IOException("klucz z PAIRED za krótki");
                _key = key;
                KeyReceived?.Invoke(Hex(key));
                Log.Add("Rig and Log TCP " + Address + ": zezwolenie w Rig and Log - klucz zapisany");
                continue;
            }
            if (reply == "OK\tHELLO") break;

            _waiting = false;
            switch (w.Length > 1 && w[0] == "ERR" ? w[1] : "")
            {
                case "AUTH":
                    // Clearing the key makes the next attempt send "-" and so ask for approval
                    // again.
                    _key = null;
                    KeyReceived?.Invoke("");
                    throw new IOException("klucz odrzucony przez Rig and Log - ponowna prośba o zezwolenie");
                case "DENIED":
                    _denied = true;
                    SetStatus(Lang.getText("DalvoBex", "TcpDenied",
                        "refused in Rig and Log - press “Connect” in the settings to ask again"), false);
                    return;
                case "TIMEOUT":
                    throw new IOException("brak decyzji w Rig and Log w 60 s");
                case "BUSY":
                    throw new IOException("serwer zajęty (limit klientów)");
                case "VERSION":
                    throw new IOException("Rig and Log oczekuje innej wersji protokołu (" + (w.Length > 2 ? w[2] : "?") + ") - zaktualizuj programy");
                default:
                    throw new IOException("powitanie odrzucone: " + reply);
            }
        }

        // The mirror state is reset for every session, so the first CONFIG list counts as a change
        // even if the files match.
        _waiting = false;
        _firstConfig = true;
        _pending.Clear();
        _lastSent = _lastReceived = DateTime.UtcNow;
        SetStatus(Lang.formatText("DalvoBex", "TcpConnected", "connected (Rig and Log {0})", serverVersion), true);

        using CancellationTokenSource keep = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Checks once a second: after 45 s with nothing received it closes the stream, which makes
        // the pending read below fail, and after 15 s with nothing sent it sends a PING.
        Task keepAlive = Task.Run(async () =>
        {
            while (!keep.IsCancellationRequested)
            {
                await Task.Delay(1000, keep.Token).ConfigureAwait(false);
                DateTime now = DateTime.UtcNow;
                if (now - _lastReceived > DeadAfter)
                {
                    Log.Add("Rig and Log TCP: 45 s ciszy - rozłączenie");
                    _stream?.Close();
                    return;
                }
                if (now - _lastSent > PingAfter)
                    Send("PING\t" + Environment.TickCount64.ToString(CultureInfo.InvariantCulture));
            }
        }, keep.Token);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                string? line = await r.ReadLineAsync(ct).ConfigureAwait(false);
                // End of stream returns normally; LoopAsync's finally then marks the connection as
                // lost.
                if (line is null) return;
                _lastReceived = DateTime.UtcNow;
                await HandleAsync(line, r, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            keep.Cancel();
            // The keep-alive task is awaited so it cannot write to a later connection; its
            // cancellation and send errors are ignored.
            try { await keepAlive.ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// Splits at the first tab only, so the argument keeps its own tabs; an exception thrown here
    /// ends the session and leads to a reconnect.
    /// </summary>
    private async Task HandleAsync(string line, LineReader r, CancellationToken ct)
    {
        int tab = line.IndexOf('\t');
        string cmd = tab >= 0 ? line[..tab] : line;
        string arg = tab >= 0 ? line[(tab + 1)..] : "";
        switch (cmd)
        {
            case "PING":
                Send("PONG\t" + arg);
                break;
            case "PONG":
            case "RELOAD":
                break;
            case "CONFIG":
                OnConfigList(arg);
                break;
            case "FILE":
                await OnFileAsync(arg, r, ct).ConfigureAwait(false);
                break;
            // A GET the server could not serve is dropped from the pending set so the sync can
            // still finish.
            case "ERR" when arg.StartsWith("GET\t", StringComparison.Ordinal):
                Log.Add("Rig and Log TCP: " + line.Replace('\t', ' '));
                string[] f = arg.Split('\t');
                if (f.Length > 1) _pending.Remove(f[1]);
                FinishConfigIfDone();
                break;
            case "QSO_ADDED":
                // The QSO line is appended to the mirrored logbook with CRLF and without a BOM,
                // and is also passed on to the callback.
                try { File.AppendAllText(LogbookPath, arg + "\r\n", new UTF8Encoding(false)); }
                catch (Exception ex) { Log.AddException(ex, "Rig and Log TCP - dopisanie QSO do kopii"); }
                _command("QSO_ADDED", arg);
                break;
            case "SPOT_RESULT":
                _spot?.TrySetResult(arg);
                break;
            case "SHOW":
            case "RIG":
            case "BYE":
            case "DX":
                Log.Add("Polecenie z zewnątrz (TCP): " + cmd + (arg.Length > 0 ? " " + arg : ""));
                _command(cmd, arg);
                break;
            default:
                Log.Add("Rig and Log TCP: pominięte polecenie " + cmd);
                break;
        }
    }

    /// <summary>Lista plików serwera (nazwa:rozmiar:sha256|...) — pobiera zmienione, usuwa zbędne.</summary>
    private void OnConfigList(string list)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string entry in list.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] d = entry.Split(':');
            if (d.Length < 3 || !KnownFiles.Contains(d[0])) continue;
            seen.Add(d[0]);
            string local = LocalPath(d[0]);
            if (!File.Exists(local) || !string.Equals(Sha256File(local), d[2], StringComparison.OrdinalIgnoreCase))
            {
                if (_pending.Add(d[0]))
                    Send("GET\t" + d[0]);
            }
        }
        // Known files the server no longer lists are deleted, except the ini and the logbook,
        // which are kept even when absent from the list.
        foreach (string name in KnownFiles)
        {
            if (seen.Contains(name) || name is "DalvoBex.ini" or "logBook.csv") continue;
            string local = LocalPath(name);
            if (!File.Exists(local)) continue;
            try
            {
                File.Delete(local);
                _changedConfig = true;
            }
            catch { }
        }
        if (_firstConfig) _changedConfig = true;
        // With nothing requested, the sync is reported at once.
        FinishConfigIfDone();
    }

    private async Task OnFileAsync(string arg, LineReader r, CancellationToken ct)
    {
        // Header fields are name, packed length, unpacked length and SHA-256 in hex, followed by
        // exactly the packed number of raw bytes.
        string[] p = arg.Split('\t');
        if (p.Length < 4 || !long.TryParse(p[1], out long packedLen) || !long.TryParse(p[2], out long len)
            || packedLen < 0 || packedLen > MaxFile || len > MaxFile)
            throw new IOException("zły nagłówek FILE");
        // The bytes are read before the name check, so a skipped file still leaves the reader at
        // the next line.
        byte[] packed = await r.ReadExactAsync((int)packedLen, ct).ConfigureAwait(false);
        string name = p[0];
        if (!KnownFiles.Contains(name))
        {
            Log.Add("Rig and Log TCP: plik spoza listy pominięty: " + name);
            return;
        }
        byte[] data;
        using (var gz = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress))
        using (var ms = new MemoryStream())
        {
            byte[] chunk = new byte[81920];
            int n;
            while ((n = await gz.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
            {
                // Unpacking stops as soon as the output would exceed the declared length.
                if (ms.Length + n > len)
                    throw new IOException("plik " + name + " większy niż podany rozmiar");
                ms.Write(chunk, 0, n);
            }
            data = ms.ToArray();
        }
        if (data.Length != len || !string.Equals(Hex(SHA256.HashData(data)), p[3], StringComparison.OrdinalIgnoreCase))
            throw new IOException("plik " + name + " niezgodny z sumą SHA256");
        string local = LocalPath(name);
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        // The data goes to a temporary file first and is then moved over the old copy, so the
        // mirror never holds a partly written file.
        string tmp = local + ".tmp";
        await File.WriteAllBytesAsync(tmp, data, ct).ConfigureAwait(false);
        File.Move(tmp, local, true);
        if (name == "logBook.csv") _changedLogbook = true;
        else _changedConfig = true;
        _pending.Remove(name);
        FinishConfigIfDone();
    }

    /// <summary>
    /// Runs only when no GET is outstanding. Example: on a later list where only logBook.csv
    /// differs, the file sets _changedLogbook and not _changedConfig, so only RELOAD is sent; a
    /// first sync sends CONFIG and no RELOAD.
    /// </summary>
    private void FinishConfigIfDone()
    {
        if (_pending.Count > 0) return;
        bool first = _firstConfig;
        _firstConfig = false;
        if (_changedConfig || first)
        {
            _command("CONFIG", IniPath + "\t" + LogbookPath);
            if (_changedLogbook && !first)
                _command("RELOAD", LogbookPath);
        }
        else if (_changedLogbook)
        {
            _command("RELOAD", LogbookPath);
        }
        _changedConfig = _changedLogbook = false;
    }

    private string LocalPath(string name) => Path.Combine(MirrorDir, name.Replace('/', Path.DirectorySeparatorChar));

    private static string Sha256File(string path)
    {
        using FileStream fs = File.OpenRead(path);
        return Hex(SHA256.HashData(fs));
    }

    private static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// The lock keeps writes from the reader, the keep-alive task and spot requests from
    /// interleaving within one line.
    /// </summary>
    private void Send(string line)
    {
        NetworkStream stream = _stream ?? throw new IOException("brak połączenia");
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        lock (_sendSync)
        {
            stream.Write(bytes);
            _lastSent = DateTime.UtcNow;
        }
    }

    /// <summary>Wysyła zapytanie o spot i czeka do 5 s na SPOT_RESULT; null, gdy brak połączenia lub odpowiedzi.</summary>
    public async Task<IReadOnlyList<string>?> RequestSpotAsync(string spotLine)
    {
        if (!IsConnected) return null;
        // RunContinuationsAsynchronously keeps the caller's continuation off the reader thread
        // that sets the result.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one spot request may be pending; a second caller gets ERR BUSY at once.
        if (Interlocked.CompareExchange(ref _spot, tcs, null) is not null)
            return ["ERR\tBUSY"];
        try
        {
            Send(spotLine);
            // The result is ignored after 5 s, and the finally clears the slot so a late
            // SPOT_RESULT finds no request.
            if (await Task.WhenAny(tcs.Task, Task.Delay(5000)).ConfigureAwait(false) != tcs.Task)
                return null;
            return [tcs.Task.Result];
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            Interlocked.Exchange(ref _spot, null);
        }
    }

    public void RequestStatus()
    {
        try
        {
            if (IsConnected) Send("STATUS");
        }
        catch { }
    }

    /// <summary>Czytnik linii tekstu i bloków binarnych z jednego bufora (FILE = nagłówek + bajty).</summary>
    private sealed class LineReader
    {
        private readonly Stream _stream;
        private readonly byte[] _buf;
        private int _pos;
        private int _len;

        public LineReader(Stream s)
        {
            _stream = s;
            _buf = new byte[65536];
        }

        private async Task<bool> FillAsync(CancellationToken ct)
        {
            // A fully consumed buffer is reset to the start before new data is read.
            if (_pos > 0 && _pos == _len) _pos = _len = 0;
            if (_len == _buf.Length)
            {
                if (_pos == 0) return true;
                // When the buffer is full up to its end, the unread part is moved to the front to
                // make room.
                Buffer.BlockCopy(_buf, _pos, _buf, 0, _len - _pos);
                _len -= _pos;
                _pos = 0;
            }
            int read = await _stream.ReadAsync(_buf.AsMemory(_len), ct).ConfigureAwait(false);
            if (read <= 0) return false;
            _len += read;
            return true;
        }

        public async Task<string?> ReadLineAsync(CancellationToken ct)
        {
            using var line = new MemoryStream();
            int nl;
            do
            {
                // If the stream ends before a newline arrives, any partial line is dropped and
                // null is returned.
                if (_pos == _len && !await FillAsync(ct).ConfigureAwait(false)) return null;
                nl = Array.IndexOf(_buf, (byte)'\n', _pos, _len - _pos);
                int end = nl >= 0 ? nl : _len;
                line.Write(_buf, _pos, end - _pos);
                _pos = nl >= 0 ? nl + 1 : _len;
                if (line.Length > MaxLine) throw new IOException("linia dłuższa niż 1 MiB");
            } while (nl < 0);
            string s = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
            // A trailing CR is removed, so both LF and CRLF line ends work.
            return s.EndsWith('\r') ? s[..^1] : s;
        }

        public async Task<byte[]> ReadExactAsync(int count, CancellationToken ct)
        {
            byte[] data = new byte[count];
            int got = 0;
            while (got < count)
            {
                if (_pos == _len && !await FillAsync(ct).ConfigureAwait(false))
                    throw new IOException("połączenie przerwane w środku pliku");
                // Bytes already in the buffer are used first, and new data is read only once they
                // run out.
                int n = Math.Min(count - got, _len - _pos);
                Buffer.BlockCopy(_buf, _pos, data, got, n);
                _pos += n;
                got += n;
            }
            return data;
        }
    }
}
