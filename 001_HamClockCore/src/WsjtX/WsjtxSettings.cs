namespace HamClock.Core.WsjtX;

/// <summary>
/// Immutable settings; change them with a with-expression.
/// </summary>
public sealed record WsjtxSettings
{
    /// <summary>UDP destination port; WSJT-X uses 2237 for every instance.</summary>
    public int Port { get; init; } = 2237;

    /// <summary>Multicast group to receive status from all instances; blank = unicast only.</summary>
    public string MulticastGroup { get; init; } = "";

    /// <summary>Bind to loopback only (one machine running WSJT-X).</summary>
    public bool LoopbackOnly { get; init; }

    /// <summary>Extra host:port targets that get a copy of every datagram we receive.</summary>
    public IReadOnlyList<string> ForwardTargets { get; init; } = Array.Empty<string>();
}
