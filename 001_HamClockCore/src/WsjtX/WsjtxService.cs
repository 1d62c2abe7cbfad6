/*
 * Listens on one UDP socket, joined to a multicast group or bound for unicast, and runs a
 * background loop that handles each datagram in turn. A datagram whose header marks it as a
 * request is relayed to the WSJT-X instance with that Id. Any other datagram is copied unchanged
 * to every forward target, then parsed and used to update the instance table, and MessageReceived
 * and possibly StateChanged are raised. Each forward target owns its own socket and loop, and
 * whatever it receives goes back to an instance through SendTo. StartAsync first stops any earlier
 * run, and _sync guards the socket and target list that Start and Stop replace while other threads
 * use them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using HamClock.Core.Infrastructure;

namespace HamClock.Core.WsjtX;

/// <summary>
/// UDP listener for the WSJT-X network protocol: receives broadcasts (multicast 224.0.0.1:2237 by default)
/// and allows sending requests (Reply, HaltTx, FreeText, Highlight, Replay) to the appropriate instance
/// ("Id"). Events are raised on the receiving thread.
/// </summary>
public sealed class WsjtxService : IAsyncDisposable
{
    /// <summary>
    /// Keyed by the client Id from each datagram header, compared ordinally. An entry is created on
    /// the first parsed message from that Id and removed only by a Close message; stale entries
    /// stay and are filtered out only when ActiveInstance is chosen.
    /// </summary>
    private readonly ConcurrentDictionary<string, WsjtxInstance> _instances = new(StringComparer.Ordinal);
    private readonly List<ForwardTarget> _targets = new();
    /// <summary>
    /// Readers take a copy of _udp or _targets under the lock and use that copy outside it.
    /// </summary>
    private readonly Lock _sync = new();
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private WsjtxSettings _settings = new();
    /// <summary>
    /// Incremented with Interlocked on the receive thread and read with Interlocked.Read, so the
    /// 64-bit value is never seen half-written.
    /// </summary>
    private long _packets;
    private volatile bool _running;
    private volatile string _status = Lang.globalText("Stopped", "Zatrzymany");

    /// <summary>(instance, message) - raised on the receive thread.</summary>
    public event Action<WsjtxInstance, WsjtxMessage>? MessageReceived;
    /// <summary>Instance state changed (launch/close/status) - raised on the receive thread.</summary>
    public event Action? StateChanged;

    public bool IsRunning => _running;
    public string StatusText => _status;
    public long PacketCount => Interlocked.Read(ref _packets);
    public WsjtxSettings Settings => _settings;

    /// <summary>Known instances, most recently seen first.</summary>
    public IReadOnlyList<WsjtxInstance> Instances =>
        _instances.Values.OrderByDescending(i => i.LastSeenUtc).ToList();

    /// <summary>Instance most recently heard from that has not timed out.</summary>
    public WsjtxInstance? ActiveInstance =>
        _instances.Values.Where(i => !i.IsStale).MaxBy(i => i.LastSeenUtc);

    /// <summary>
    /// If socket setup fails, the socket is disposed, _running stays false and the status text
    /// carries the error. StateChanged is raised on both success and failure.
    /// </summary>
    public async Task StartAsync(WsjtxSettings settings)
    {
        await StopAsync().ConfigureAwait(false);
        _settings = settings;
        UdpClient? udp = null;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetwork);
            bool multicast = IPAddress.TryParse(settings.MulticastGroup.Trim(), out var group) && IsMulticast(group);
            if (multicast)
            {
                // Lets several programs bind the same port and receive the same group; it must be
                // set before Bind.
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }
            else if (OperatingSystem.IsWindows())
            {
                // With exclusive use, a second program binding this port fails with
                // AddressAlreadyInUse, which the first catch below reports.
                udp.Client.ExclusiveAddressUse = true;
            }
            // A failure here is ignored; the receive loop also skips ConnectionReset errors.
            if (OperatingSystem.IsWindows())
            {
                // Turn off ICMP "connection reset" errors on the receiving UDP socket
                try { udp.Client.IOControl(unchecked((int)0x9800000C), new byte[4], null); } catch { }
            }
            var bindAddress = multicast || !settings.LoopbackOnly ? IPAddress.Any : IPAddress.Loopback;
            udp.Client.Bind(new IPEndPoint(bindAddress, settings.Port));
            if (multicast)
            {
                // group is non-null here because multicast is true only when TryParse succeeded.
                JoinGroup(udp, group!);
                udp.MulticastLoopback = true;
            }

            // _settings is assigned above before this point because TryCreate reads
            // owner._settings.Port to refuse forwarding to our own listen port. Invalid entries
            // are logged and skipped.
            lock (_sync)
            {
                _udp = udp;
                foreach (var raw in settings.ForwardTargets)
                {
                    var t = ForwardTarget.TryCreate(raw, this);
                    if (t != null) _targets.Add(t);
                    else Log.Add("WSJT-X: niepoprawny adres przekazywania: " + raw);
                }
            }
            // The same token goes to the receive loop and to every target loop, so one cancel in
            // StopAsync ends them all.
            _cts = new CancellationTokenSource();
            _running = true;
            _status = multicast
                ? Lang.formatText("Wsjtx", "ListenMulticast", "Listening on multicast {0}", $"{group}:{settings.Port}")
                : Lang.formatText("Wsjtx", "ListenUdp", "Listening on UDP {0}", settings.Port);
            if (_targets.Count > 0) _status += " → " + Lang.formatText("Wsjtx", "ForwardCount", "{0} programs", _targets.Count);
            var ct = _cts.Token;
            // The loop gets the local socket rather than the _udp field, so StopAsync nulling the
            // field does not affect it; disposing the socket ends the loop with
            // ObjectDisposedException.
            _loop = Task.Run(() => ReceiveLoopAsync(udp, ct));
            foreach (var t in _targets)
                t.Start(ct);
            Log.Add("WSJT-X: " + _status);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            // Handled apart from other errors so the status can suggest multicast or a different
            // port.
            udp?.Dispose();
            _status = Lang.formatText("Wsjtx", "PortBusy", "UDP port {0} is used by another program - set multicast or another port (hub)", settings.Port);
            Log.Add("WSJT-X: " + _status);
        }
        catch (Exception ex)
        {
            udp?.Dispose();
            _status = Lang.formatText("Wsjtx", "SocketError", "UDP socket error: {0}", ex.Message);
            Log.AddException(ex, "WSJT-X start");
        }
        RaiseState();
    }

    /// <summary>
    /// The token is cancelled first and the sockets are disposed after, which also unblocks any
    /// pending ReceiveAsync. The receive loop is then awaited for at most 2 seconds. Calling this
    /// when never started is harmless because _cts and _loop are null. The instance table is not
    /// cleared.
    /// </summary>
    public async Task StopAsync()
    {
        CancellationTokenSource? cts = _cts;
        _cts = null;
        _running = false;
        if (cts != null)
        {
            await cts.CancelAsync().ConfigureAwait(false);
        }
        lock (_sync)
        {
            try { _udp?.Dispose(); } catch { }
            _udp = null;
            foreach (var t in _targets) t.Dispose();
            _targets.Clear();
        }
        if (_loop != null)
        {
            // On timeout or a faulted loop the error is swallowed and _loop is dropped anyway.
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
            _loop = null;
        }
        // Disposed only after the wait, so the loop can still use its token until then.
        cts?.Dispose();
        _status = Lang.globalText("Stopped", "Zatrzymany");
    }

    /// <summary>
    /// Endpoint forwarding WSJT-X broadcasts to another program (e.g. JTAlert on
    /// 127.0.0.1:2238). It has its own UDP port (ephemeral), equivalent to a software hub.
    /// </summary>
    private sealed class ForwardTarget : IDisposable
    {
        private readonly WsjtxService _owner;
        private readonly UdpClient _udp;
        private readonly IPEndPoint _to;
        private Task? _loop;

        /// <summary>
        /// Binds an ephemeral port, on loopback when the destination is loopback and on all
        /// interfaces otherwise. The external program's requests sent back to that port arrive in
        /// LoopAsync.
        /// </summary>
        private ForwardTarget(WsjtxService owner, IPEndPoint to)
        {
            _owner = owner;
            _to = to;
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback.Equals(to.Address) ? IPAddress.Loopback : IPAddress.Any, 0));
        }

        public static ForwardTarget? TryCreate(string text, WsjtxService owner)
        {
            text = text.Trim();
            if (text.Length == 0) return null;
            int colon = text.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(text[(colon + 1)..], out int port) || port is <= 0 or > 65535) return null;
            string host = text[..colon].Trim();
            if (!IPAddress.TryParse(host, out var ip))
            {
                if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                    ip = IPAddress.Loopback;
                else
                {
                    try { ip = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork); }
                    catch { ip = null; }
                }
            }
            if (ip == null) return null;
            // Do not forward to ourselves (infinite loop - our own socket on the listen port)
            if (port == owner._settings.Port && (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any)))
                return null;
            try
            {
                // If socket creation throws, the error is logged and the target is skipped.
                return new ForwardTarget(owner, new IPEndPoint(ip, port));
            }
            catch (Exception ex)
            {
                Log.Add("WSJT-X: gniazdo przekazywania " + text + ": " + ex.Message);
                return null;
            }
        }

        public void Start(CancellationToken ct) => _loop = Task.Run(() => LoopAsync(ct));

        /// <summary>
        /// Errors are swallowed so that one unreachable target does not stop sending to the others
        /// or the parsing in Handle.
        /// </summary>
        public void Send(byte[] data)
        {
            try { _udp.Send(data, data.Length, _to); }
            catch { }
        }

        /// <summary>
        /// A SocketException, for example when the program is not listening, only skips to the next
        /// receive. A datagram is relayed by its header Id; an unknown Id falls back to the active
        /// instance inside SendTo.
        /// </summary>
        private async Task LoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try { r = await _udp.ReceiveAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { continue; }
                // Messages FROM the external program (e.g. JTAlert) are requests to the instance
                if (WsjtxProtocol.TryPeek(r.Buffer, out _, out string? id))
                    _owner.SendTo(id, r.Buffer);
            }
        }

        public void Dispose()
        {
            try { _udp.Dispose(); } catch { }
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private static bool IsMulticast(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return a.AddressFamily == AddressFamily.InterNetwork && b[0] is >= 224 and <= 239;
    }

    /// <summary>
    /// Joins on every up interface's IPv4 address so that multicast from any adapter is received,
    /// and per-interface failures are ignored. If none succeeded, it falls back to the
    /// default-interface join, which may throw into StartAsync's handlers.
    /// </summary>
    private static void JoinGroup(UdpClient udp, IPAddress group)
    {
        int joined = 0;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    try { udp.JoinMulticastGroup(group, ua.Address); joined++; }
                    catch { }
                }
            }
        }
        catch { }
        if (joined == 0)
            udp.JoinMulticastGroup(group);
    }

    /// <summary>
    /// Other receive errors are logged and retried after 500 ms. That delay honours the token, so
    /// cancelling during it ends the task with an exception, which StopAsync swallows. Errors in
    /// Handle are logged per datagram, so one bad packet does not end the loop.
    /// </summary>
    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try
            {
                r = await udp.ReceiveAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                continue; // WSJT-X instance not listening - normal
            }
            catch (Exception ex)
            {
                Log.AddException(ex, "WSJT-X odbiór");
                await Task.Delay(500, ct).ConfigureAwait(false);
                continue;
            }
            // Counts every received datagram, including requests and ones that fail to parse.
            Interlocked.Increment(ref _packets);
            try
            {
                Handle(r.Buffer, r.RemoteEndPoint);
            }
            catch (Exception ex)
            {
                Log.AddException(ex, "WSJT-X pakiet");
            }
        }
    }

    /// <summary>
    /// These types travel from a hub toward WSJT-X rather than from WSJT-X, so they are neither
    /// forwarded to targets nor parsed.
    /// </summary>
    private static bool IsRequest(WsjtxMessageType t) => t is
        WsjtxMessageType.Reply or WsjtxMessageType.Replay or WsjtxMessageType.HaltTx
        or WsjtxMessageType.FreeText or WsjtxMessageType.Location or WsjtxMessageType.HighlightCallsign
        or WsjtxMessageType.SwitchConfiguration or WsjtxMessageType.Configure;

    /// <summary>
    /// The raw copy to targets happens before Parse, so targets also get datagrams that Parse
    /// returns null for. A request whose Id is not a known instance is dropped here, unlike in
    /// ForwardTarget.LoopAsync, which falls back to the active instance.
    /// </summary>
    private void Handle(byte[] data, IPEndPoint from)
    {
        if (!WsjtxProtocol.TryPeek(data, out var type, out string id)) return;

        // Requests FROM the external hub program (JTAlert etc.) - to WSJT-X, forward as-is
        if (IsRequest(type))
        {
            if (_instances.ContainsKey(id))
                SendTo(id, data);
            return;
        }

        // Forward the raw datagram to the configured programs
        ForwardTarget[] targets;
        // Sends happen outside the lock so a slow target does not block StartAsync or StopAsync.
        lock (_sync) targets = _targets.ToArray();
        foreach (var t in targets) t.Send(data);

        var msg = WsjtxProtocol.Parse(data);
        if (msg == null) return;
        bool stateChanged = false;
        // The factory runs only when the Id is new, so for example the first heartbeat from an
        // instance raises StateChanged.
        var instance = _instances.GetOrAdd(msg.Id, id =>
        {
            stateChanged = true;
            return new WsjtxInstance(id);
        });
        // Refreshed on every datagram so that SendTo targets the address and port the instance
        // last sent from.
        instance.EndPoint = from;
        instance.LastSeenUtc = DateTime.UtcNow;
        switch (msg)
        {
            case WsjtxHeartbeat hb:
                // A heartbeat raises StateChanged only when the version changes. A Status message
                // replaces the stored status without raising it.
                if (instance.Version != hb.Version) { instance.Version = hb.Version; stateChanged = true; }
                break;
            case WsjtxStatus st:
                instance.Status = st;
                break;
            // The removed instance is still passed to MessageReceived below, and a later message
            // with the same Id creates a fresh entry.
            case WsjtxClose:
                _instances.TryRemove(instance.Id, out _);
                stateChanged = true;
                break;
        }
        // A handler exception is logged here so StateChanged can still fire afterwards.
        try { MessageReceived?.Invoke(instance, msg); }
        catch (Exception ex) { Log.AddException(ex, "WSJT-X MessageReceived"); }
        if (stateChanged) RaiseState();
    }

    private void RaiseState()
    {
        try { StateChanged?.Invoke(); }
        catch (Exception ex) { Log.AddException(ex, "WSJT-X StateChanged"); }
    }

    /// <summary>Sends a packet to the given instance's address (default: most active).</summary>
    public bool SendTo(string? id, byte[] packet)
    {
        // A known id picks that instance; a null or unknown id picks ActiveInstance, the most
        // recent non-stale one. It returns false when there is no instance, no endpoint or no
        // socket.
        WsjtxInstance? inst = id != null && _instances.TryGetValue(id, out var found) ? found : ActiveInstance;
        var ep = inst?.EndPoint;
        if (ep == null) return false;
        UdpClient? u;
        // The send happens outside the lock; if StopAsync disposes the socket meanwhile, the send
        // throws, the error is logged and false is returned.
        lock (_sync) u = _udp;
        if (u == null) return false;
        try
        {
            u.Send(packet, packet.Length, ep);
            return true;
        }
        catch (Exception ex)
        {
            Log.Add($"WSJT-X: wysłanie do {ep} nieudane: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Uses the decode's own Id, so the Reply goes to the instance that produced the decode.
    /// </summary>
    public bool Reply(WsjtxDecode decode, WsjtxReplyModifiers modifiers = WsjtxReplyModifiers.None) =>
        SendTo(decode.Id, WsjtxProtocol.BuildReply(decode, modifiers));

    /// <summary>
    /// With id null, both the header Id and SendTo resolve to the active instance. With none
    /// active, the header carries "" and SendTo returns false. autoTxOnly defaults to true here.
    /// </summary>
    public bool HaltTx(string? id = null, bool autoTxOnly = true) =>
        SendTo(id, WsjtxProtocol.BuildHaltTx(id ?? ActiveInstance?.Id ?? "", autoTxOnly));

    public bool FreeText(string text, bool send, string? id = null) =>
        SendTo(id, WsjtxProtocol.BuildFreeText(id ?? ActiveInstance?.Id ?? "", text, send));

    /// <summary>
    /// Always passes last = true to the builder.
    /// </summary>
    public bool Highlight(string call, (byte R, byte G, byte B)? background, (byte R, byte G, byte B)? foreground, string? id = null) =>
        SendTo(id, WsjtxProtocol.BuildHighlight(id ?? ActiveInstance?.Id ?? "", call, background, foreground, true));

    /// <summary>Asks the instance to replay decodes from its file (used by hub programs).</summary>
    public bool Replay(string? id = null) =>
        SendTo(id, WsjtxProtocol.BuildReplay(id ?? ActiveInstance?.Id ?? ""));
}
