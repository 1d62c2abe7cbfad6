namespace HamClock.Core.WsjtX;

/// <summary>WSJT-X UDP receive configuration.</summary>
public sealed class WsjtxSettings : ICloneable
{
    /// <summary>UDP port (WSJT-X default: 2237).</summary>
    public int Port { get; set; } = 2237;

    /// <summary>
    /// Multicast address to join (default 224.0.0.1; empty or non-multicast = unicast on the
    /// specified port).
    /// </summary>
    public string MulticastGroup { get; set; } = "224.0.0.1";

    /// <summary>
    /// With unicast: listen on loopback (127.0.0.1) only vs all interfaces. For multicast
    /// this is ignored.
    /// </summary>
    public bool LoopbackOnly { get; set; } = true;

    /// <summary>
    /// Endpoints (host:port) to which incoming WSJT-X datagrams are forwarded during
    /// listening - e.g. JTAlert on 127.0.0.1:2238.
    /// </summary>
    public List<string> ForwardTargets { get; set; } = new();

    /// <summary>
    /// The list is copied, so editing the clone's targets leaves the original unchanged.
    /// </summary>
    public object Clone() => new WsjtxSettings
    {
        Port = Port,
        MulticastGroup = MulticastGroup,
        LoopbackOnly = LoopbackOnly,
        ForwardTargets = new List<string>(ForwardTargets),
    };
}
