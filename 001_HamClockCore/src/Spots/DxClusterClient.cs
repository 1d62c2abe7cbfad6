/*
 * Keeps one telnet session to a DX cluster node alive on a background task. Start launches
 * RunAsync, which loops through these steps: wait for a callsign, connect with a timeout, run
 * SessionAsync, then sleep with a growing backoff. SessionAsync reads bytes, strips telnet
 * negotiation, splits lines, answers login prompts through LoginAsync and hands each line to
 * ProcessLine for history and spot parsing. A watchdog started for each session closes the socket
 * after long silence, which ends the read and returns control to the reconnect loop. _sync guards
 * the line history and the current socket and stream, while _sendLock serializes every write to
 * the stream.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.Spots;

/// <summary>
/// Connection to a DX cluster node over telnet.
///
/// The login prompt is answered with the node's login lines, and received lines
/// are parsed as DX spots.
///
/// One instance = one node: it reconnects after the connection drops. All
/// callbacks are raised from the worker thread, never the UI thread.
/// </summary>
public sealed class DxClusterClient
{
    /// <summary>
    /// Used once the backoff table is exhausted and the attempt never got a TCP connection, so from
    /// then on an unreachable host is retried once a minute.
    /// </summary>
    private const int NoConnectionRetryMs = 60000;
    /// <summary>
    /// Applied through a token linked to the stop token in RunAsync; when only this timer fires,
    /// the cancellation is rethrown as a TimeoutException so it is reported as a failure rather
    /// than a stop.
    /// </summary>
    private const int ConnectTimeoutMs = 10000;
    private const int KeepAliveIdleMs = 300000;   // 5 min of silence: probe the port
    private const int DeadIdleMs = 600000;        // 10 min of silence: reconnect
    /// <summary>
    /// AddLine drops the oldest entry once the count passes this, so RecentLines returns at most
    /// 300 lines.
    /// </summary>
    private const int MaxLines = 300;

    // Reconnect delays: 5 s, then 15, 30, 30.
    private static readonly int[] ReconnectDelaysMs = [5000, 15000, 30000, 30000];
    // How long a session must last before the backoff resets, so a node that closes
    // the connection right at login backs off.
    private static readonly TimeSpan StableSession = TimeSpan.FromSeconds(60);

    private readonly DxClusterNode _node;
    /// <summary>
    /// Called before every connection attempt and every login, so a callsign changed while running
    /// is used on the next attempt; MyCall turns a throwing or null-returning delegate into an
    /// empty string.
    /// </summary>
    private readonly Func<string> _getMyCall;
    /// <summary>
    /// Guards _lines, _tcp and _stream; it is held only briefly and never across an await.
    /// </summary>
    private readonly Lock _sync = new();
    private readonly Queue<string> _lines = new();
    /// <summary>
    /// A single permit, so protocol replies, login lines, user commands and watchdog probes never
    /// interleave their bytes on the stream.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private CancellationTokenSource? _cts;
    private Task? _run;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    /// <summary>
    /// Accessed with Interlocked because the read loop writes it while the watchdog task reads it
    /// concurrently.
    /// </summary>
    private long _lastRx; // Environment.TickCount64 of the last received byte
    private int _spotCount;
    /// <summary>
    /// Volatile because the worker writes these while other threads read State and StatusText.
    /// </summary>
    private volatile DxClusterState _state;
    private volatile string _status = Lang.globalText("Stopped", "Zatrzymany");

    public DxClusterClient(DxClusterNode node, Func<string> getMyCall)
    {
        _node = node.Clone();
        _getMyCall = getMyCall;
    }

    public event Action<DxClusterClient>? StateChanged;
    public event Action<DxClusterClient, Spot>? SpotReceived;
    public event Action<DxClusterClient, string>? LineReceived;

    public string Name => _node.Name;
    public DxClusterState State => _state;
    public string StatusText => _status;
    /// <summary>
    /// Becomes false when RunAsync returns by itself (after the Error state), which lets Start
    /// launch a fresh loop.
    /// </summary>
    public bool IsRunning => _run is { IsCompleted: false };
    public int SpotCount => Volatile.Read(ref _spotCount);

    public IReadOnlyList<string> RecentLines()
    {
        // Copied under the lock, so the caller gets a snapshot that AddLine on the worker cannot
        // change while it is being read.
        lock (_sync)
            return _lines.ToArray();
    }

    public void Start()
    {
        // A second Start while the loop runs is ignored, so one instance never has two connection
        // loops.
        if (IsRunning)
            return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _run = Task.Run(() => RunAsync(cts.Token));
    }

    public async Task StopAsync()
    {
        var cts = _cts;
        var run = _run;
        if (cts is null)
            return;
        // Clearing _cts first makes any later StopAsync call return at once.
        _cts = null;
        try
        {
            // The goodbye line is only tried while connected and is given 500 ms, so a stalled
            // write cannot hold up stopping; failure or timeout is swallowed.
            if (_state == DxClusterState.Connected)
                await SendAsync("bye").WaitAsync(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
        }
        catch { /* best effort */ }
        // Cancelling before closing the socket means the read error caused by the close is seen by
        // RunAsync as a stop, since it checks the token after the session, and no reconnect is
        // scheduled.
        cts.Cancel();
        CloseConnection();
        if (run is not null)
        {
            // Waits at most 3 s; the token source is disposed afterwards whether or not the loop
            // has ended.
            try { await run.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); } catch { }
        }
        cts.Dispose();
        SetState(DxClusterState.Stopped, Lang.globalText("Stopped", "Zatrzymany"));
    }

    /// <summary>
    /// Sends one line to the node, terminated with CR+LF.
    /// </summary>
    public Task SendAsync(string command) => SendCoreAsync(command, echo: true);

    /// <summary>
    /// Silently does nothing when no stream is open. The stream is read under _sync but written
    /// outside it, guarded only by _sendLock. Text is encoded as Latin-1, and write errors are
    /// logged at debug level and never reach the caller.
    /// </summary>
    private async Task SendCoreAsync(string command, bool echo, bool isPassword = false)
    {
        NetworkStream? s;
        lock (_sync)
            s = _stream;
        if (s is null)
            return;
        var bytes = Encoding.Latin1.GetBytes(command + "\r\n");
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await s.WriteAsync(bytes).ConfigureAwait(false);
            // Password lines are echoed as asterisks, so the secret never enters _lines or reaches
            // LineReceived handlers.
            if (echo)
                AddLine("→ " + (isPassword ? "********" : command));
        }
        catch (Exception ex)
        {
            Log.Debug($"Telnet {Name}: błąd wysyłania: {ex.Message}");
        }
        finally { _sendLock.Release(); }
    }

    // ------------------------------------------------------------------

    private void CloseConnection()
    {
        // Only closes the socket; _tcp and _stream are cleared by RunAsync's finally block.
        // Closing makes a pending read in SessionAsync fail or end, which ends the session.
        lock (_sync)
        {
            try { _tcp?.Close(); } catch { }
        }
    }

    private string MyCall()
    {
        try
        {
            // Example: " n0call " becomes "N0CALL".
            return (_getMyCall() ?? "").Trim().ToUpperInvariant();
        }
        catch
        {
            return "";
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;

        while (!ct.IsCancellationRequested)
        {
            // Login waits for a callsign.
            var login = _node.LoginFor(MyCall());
            // Fewer than 3 characters means no usable login, for example an empty callsign. The
            // loop then polls every 5 s without connecting and without advancing the backoff.
            if (login.Length < 3)
            {
                SetState(DxClusterState.Waiting,
                    Lang.getText("DxCluster", "NoLogin",
                        "No login callsign - set your callsign or the node login"));
                try { await Task.Delay(5000, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            var tcpConnected = false;
            var sessionStart = DateTime.MinValue;
            string lastReason;
            try
            {
                SetState(DxClusterState.Connecting, Lang.getText("DxCluster", "Connecting", "Connecting…"));
                // Disposed at the end of each attempt; it is published in _tcp so CloseConnection,
                // from StopAsync or the watchdog, can close it during connect or read.
                using var tcp = new TcpClient { NoDelay = true };
                lock (_sync) _tcp = tcp;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(ConnectTimeoutMs);
                    try
                    {
                        NetPolicy.ThrowIfOffline(_node.Host);
                        await tcp.ConnectAsync(_node.Host, _node.Port, timeout.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // The when filter tells the two cancellations apart: only the 10 s timer,
                        // not a stop request, becomes a TimeoutException.
                        throw new TimeoutException(Lang.getText("DxCluster", "ConnectTimeout", "connection timed out"));
                    }
                }
                // OS-level TCP keepalive, in addition to the idle watchdog.
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                tcpConnected = true;
                // Together with tcpConnected, this decides below whether the session lasted long
                // enough to reset the backoff.
                sessionStart = DateTime.UtcNow;
                var stream = tcp.GetStream();
                lock (_sync) _stream = stream;
                SetState(DxClusterState.Connected, Lang.getText("DxCluster", "Connected", "Connected"));
                AddLine("-- " + Lang.formatText("DxCluster", "ConnectedTo", "connected to {0}", Name));
                await SessionAsync(stream, ct).ConfigureAwait(false);
                // SessionAsync ends normally only when a read returns 0 bytes, meaning the peer
                // closed the connection.
                lastReason = Lang.getText("DxCluster", "ServerClosed", "the server closed the connection");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a stop request ends the loop here; timer cancellation was already converted
                // into TimeoutException.
                break;
            }
            catch (Exception ex)
            {
                lastReason = Describe(ex);
            }
            finally
            {
                // Cleared before the retry delay, so SendAsync and CloseConnection see no
                // connection while waiting.
                lock (_sync) { _stream = null; _tcp = null; }
            }
            if (ct.IsCancellationRequested)
                break;

            AddLine("-- " + Lang.formatText("DxCluster", "DisconnectedReason", "disconnected: {0}", lastReason));
            // Example: a session that lasted 2 minutes resets attempt to 0, so the next delay is 5
            // s; one dropped after 20 s keeps climbing the table.
            if (tcpConnected && DateTime.UtcNow - sessionStart >= StableSession)
                attempt = 0; // the session worked, retry soon

            int delay;
            // Trace: consecutive failures wait 5, 15, 30 and 30 s. On the fifth, a failed connect
            // waits 60 s, while a connect that was then closed ends the loop in Error.
            if (attempt < ReconnectDelaysMs.Length)
            {
                delay = ReconnectDelaysMs[attempt++];
            }
            else if (!tcpConnected)
            {
                // can't connect at all - network is down or server failure
                delay = NoConnectionRetryMs;
            }
            else
            {
                // the cluster closes right after login, usually because the same
                // callsign is already logged in from another program
                var message = Lang.formatText("DxCluster", "ServerKeepsClosing",
                    "The server keeps closing the connection ({0}). Maybe this callsign is already logged in from another program - use an SSID, e.g. {1}-2.",
                    lastReason, login);
                // Terminal: RunAsync returns and the client stays in Error until Start is called
                // again.
                SetState(DxClusterState.Error, message);
                AddLine("-- " + message);
                Log.Add($"Telnet {Name}: koniec prób łączenia - {lastReason}");
                return;
            }
            SetState(DxClusterState.Waiting,
                Lang.formatText("DxCluster", "Retry", "Disconnected ({0}) - retrying in {1} s", lastReason, delay / 1000));
            // The delay is cancellable, so a stop does not have to wait out the backoff.
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Login exchange and line reading. Login prompts are sometimes sent without a
    /// newline, so pending text that looks like a prompt is answered too (the logins
    /// counter limits repeats). Telnet option negotiation is refused.
    /// </summary>
    private async Task SessionAsync(NetworkStream stream, CancellationToken ct)
    {
        // Bytes are collected per line and decoded only at '\n', so a multi-byte UTF-8 character
        // split across two reads is still decoded whole.
        var byteBuf = new byte[4096];
        var byteLine = new List<byte>(256);
        var replies = new List<byte>();
        var complete = new List<string>();
        // Capped at 2 answered prompts, so a node that keeps printing prompt-like text is not
        // answered endlessly.
        var logins = 0;
        // States: 0 data, 1 after IAC, 2 awaiting the option byte after WILL/WON'T/DO/DON'T, 3
        // inside subnegotiation, 4 IAC inside subnegotiation. The state persists across reads, so
        // a command split between packets is still handled.
        var iac = 0;        // telnet IAC state
        byte iacCmd = 0;
        // Reset at session start so the watchdog does not count silence from a previous
        // connection.
        Interlocked.Exchange(ref _lastRx, Environment.TickCount64);

        using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Runs on its own linked token, cancelled in finally, so the watchdog ends with this
        // session.
        var watchdog = WatchdogAsync(sessionCts.Token);
        try
        {
            while (true)
            {
                var n = await stream.ReadAsync(byteBuf, ct).ConfigureAwait(false);
                if (n == 0)
                    break;
                // Any byte, negotiation included, counts as activity for the watchdog.
                Interlocked.Exchange(ref _lastRx, Environment.TickCount64);
                replies.Clear();
                complete.Clear();
                for (var i = 0; i < n; i++)
                {
                    var b = byteBuf[i];
                    // telnet IAC handling
                    switch (iac)
                    {
                        case 0:
                            if (b != 255)
                                break; // normal byte
                            iac = 1;
                            continue;
                        case 1:
                            if (b == 255)
                            {
                                // IAC IAC stands for one data byte 255, which falls through to the
                                // line buffer.
                                iac = 0; // escaped 0xFF
                                break;
                            }
                            // 251 to 254 are WILL, WON'T, DO and DON'T; the next byte names the
                            // option.
                            if (b is >= 251 and <= 254)
                            {
                                iacCmd = b;
                                iac = 2;
                                continue;
                            }
                            // Any other command byte is dropped. 250 starts a subnegotiation,
                            // whose bytes are skipped until IAC 240.
                            iac = b == 250 ? 3 : 0; // subnegotiation start
                            continue;
                        // Example: DO ECHO (255 253 1) gets the reply 255 252 1; incoming WON'T
                        // and DON'T are consumed without a reply.
                        case 2:
                            // refuse every option: WON'T for DO, DON'T for WILL
                            if (iacCmd == 253) // DO
                                replies.AddRange([255, 252, b]); // WON'T
                            else if (iacCmd == 251) // WILL
                                replies.AddRange([255, 254, b]); // DON'T
                            iac = 0;
                            continue;
                        case 3:
                            if (b == 255)
                                iac = 4;
                            continue;
                        default: // 4: IAC inside subnegotiation
                            iac = b == 240 ? 0 : 3;
                            continue;
                    }
                    // CR, BEL and NUL are dropped, so CRLF and bare LF endings yield the same line
                    // and bells never reach the text.
                    if (b == '\n')
                    {
                        complete.Add(Decode(byteLine));
                        byteLine.Clear();
                    }
                    else if (b != '\r' && b != '\a' && b != 0)
                    {
                        byteLine.Add(b);
                    }
                }

                // Sent before the lines are processed, so negotiation answers go out ahead of
                // login lines triggered by the same read.
                if (replies.Count > 0)
                    await WriteRawAsync(stream, replies.ToArray()).ConfigureAwait(false);
                foreach (var line in complete)
                {
                    ProcessLine(line);
                    if (logins < 2 && IsLoginPrompt(line))
                    {
                        logins++;
                        await LoginAsync(ct).ConfigureAwait(false);
                    }
                }
                // a prompt may arrive without a newline
                if (byteLine.Count > 0 && logins < 2)
                {
                    // Handles a prompt such as "login: " sent with no newline. The buffer is
                    // cleared so the text is not answered again when more bytes arrive, and the
                    // prompt goes to history without spot parsing.
                    var partial = Decode(byteLine);
                    if (IsLoginPrompt(partial))
                    {
                        byteLine.Clear();
                        AddLine(partial.TrimEnd());
                        logins++;
                        await LoginAsync(ct).ConfigureAwait(false);
                    }
                }
            }
        }
        finally
        {
            // tear the watchdog down even when ReadAsync threw, otherwise it could
            // close a newer connection made by the next RunAsync attempt
            sessionCts.Cancel();
            // Errors here, including the cancellation from its delay, are swallowed; awaiting
            // guarantees the watchdog is done before RunAsync clears _tcp.
            try { await watchdog.ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// Idle watchdog: probe the port after 5 min of silence, reconnect after 10 min.
    /// </summary>
    private async Task WatchdogAsync(CancellationToken ct)
    {
        var pinged = false;
        while (!ct.IsCancellationRequested)
        {
            // Checks every 15 s, so actions happen up to about 15 s after each threshold;
            // cancellation throws here and ends the task.
            await Task.Delay(15000, ct).ConfigureAwait(false);
            // TickCount64 is monotonic, so wall-clock changes do not distort the idle time.
            var idle = Environment.TickCount64 - Interlocked.Read(ref _lastRx);
            if (idle >= DeadIdleMs)
            {
                AddLine("-- " + Lang.getText("DxCluster", "NoData", "no data for 10 min - reconnecting"));
                // Closing the socket ends the read in SessionAsync, sending RunAsync to its retry
                // path.
                CloseConnection();
                return; // session dies, the node loop reconnects
            }
            if (idle >= KeepAliveIdleMs)
            {
                if (!pinged)
                {
                    pinged = true;
                    // Example: after 300 s of silence one empty CR+LF line is sent, unechoed;
                    // pinged blocks further probes until data arrives, and at 600 s the socket is
                    // closed.
                    await SendCoreAsync("", echo: false).ConfigureAwait(false);
                }
            }
            else
            {
                pinged = false;
            }
        }
    }

    /// <summary>
    /// Sends the node's login lines, with an optional delay before each; password
    /// lines are masked in the echo.
    /// </summary>
    private async Task LoginAsync(CancellationToken ct)
    {
        var myCall = MyCall();
        // An entry with empty text adds only its 500 ms pause. Cancellation during a pause throws
        // out of SessionAsync, ending the session.
        foreach (var (cmd, pause, isPassword) in _node.InitLines(myCall))
        {
            if (pause)
                await Task.Delay(500, ct).ConfigureAwait(false);
            if (cmd.Length > 0)
                await SendCoreAsync(cmd, echo: true, isPassword: isPassword).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes negotiation replies with no echo or history; unlike SendCoreAsync, errors propagate
    /// and end the session.
    /// </summary>
    private async Task WriteRawAsync(NetworkStream s, byte[] data)
    {
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await s.WriteAsync(data).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Example: "Please enter your call:  " is trimmed and lowercased to "please enter your call:",
    /// which ends with "call:" and returns true.
    /// </summary>
    internal static bool IsLoginPrompt(string text)
    {
        var t = text.TrimEnd().ToLowerInvariant();
        return t.EndsWith("login:", StringComparison.Ordinal)
               || t.EndsWith("call:", StringComparison.Ordinal)
               || t.EndsWith("callsign:", StringComparison.Ordinal);
    }

    private void ProcessLine(string text)
    {
        AddLine(text);
        // Every line enters the history; only lines DxSpotParser accepts become spots, tagged with
        // this node's name and the current UTC time.
        var spot = DxSpotParser.TryParse(text, Name, DateTime.UtcNow);
        if (spot is null)
            return;
        Interlocked.Increment(ref _spotCount);
        try
        {
            // Handler exceptions are logged and swallowed, so a failing subscriber cannot end the
            // read loop.
            SpotReceived?.Invoke(this, spot);
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "Telnet - SpotReceived");
        }
    }

    private void AddLine(string text)
    {
        lock (_sync)
        {
            _lines.Enqueue(text);
            while (_lines.Count > MaxLines)
                _lines.Dequeue();
        }
        try
        {
            // Raised outside the lock, so a slow handler does not hold up RecentLines callers or
            // other threads adding lines.
            LineReceived?.Invoke(this, text);
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "Telnet - LineReceived");
        }
    }

    private void SetState(DxClusterState state, string text)
    {
        // Identical state and text are ignored, so the 5 s no-callsign poll raises StateChanged
        // only once.
        if (_state == state && _status == text)
            return;
        _state = state;
        _status = text;
        try
        {
            StateChanged?.Invoke(this);
        }
        catch (Exception ex)
        {
            Log.AddException(ex, "Telnet - StateChanged");
        }
    }

    /// <summary>
    /// Decodes a received line: strict UTF-8 first, Latin-1 as a fallback.
    /// </summary>
    private static string Decode(List<byte> bytes)
    {
        // The span views the list's own storage without copying; the list is not changed while
        // decoding.
        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(bytes);
        try
        {
            // The strict decoder throws on invalid bytes instead of inserting replacement
            // characters. For example, a lone 0xE9 is invalid UTF-8, so the line is decoded as
            // Latin-1 and that byte becomes 'é'.
            return StrictUtf8.GetString(span);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(span);
        }
    }

    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Maps socket errors to short reasons shown in the retry status and history. An IOException
    /// wrapping a SocketException, as NetworkStream throws, is unwrapped by the recursive call;
    /// anything else yields its own message.
    /// </summary>
    private static string Describe(Exception ex)
    {
        return ex switch
        {
            SocketException s => s.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.NoData => Lang.getText("DxCluster", "UnknownHost", "unknown server address"),
                SocketError.ConnectionRefused => Lang.getText("DxCluster", "Refused", "connection refused"),
                SocketError.TimedOut => Lang.getText("DxCluster", "TimedOut", "timed out"),
                SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable
                    => Lang.getText("DxCluster", "NoNetwork", "no network"),
                SocketError.ConnectionReset or SocketError.ConnectionAborted
                    => Lang.getText("DxCluster", "ConnectionLost", "connection lost"),
                _ => s.Message,
            },
            IOException { InnerException: SocketException s } => Describe(s),
            ObjectDisposedException => Lang.getText("DxCluster", "ConnectionClosed", "connection closed"),
            TimeoutException => ex.Message,
            _ => ex.Message,
        };
    }
}
