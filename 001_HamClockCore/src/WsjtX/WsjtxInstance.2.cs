using System.Net;

namespace HamClock.Core.WsjtX;

/// <summary>State of a single running WSJT-X instance (distinguished by the Id field).</summary>
public sealed class WsjtxInstance
{
    public WsjtxInstance(string id)
    {
        Id = id;
        // Status starts with this Id, so it is never null before the first Status datagram
        // arrives.
        Status = new WsjtxStatus { Id = id };
    }

    public string Id { get; }
    public string? Version { get; set; }
    public IPEndPoint? EndPoint { get; set; }
    /// <summary>
    /// Starts at creation time, so a new instance is not stale until 60 s pass without a datagram.
    /// </summary>
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    public WsjtxStatus Status { get; set; }

    /// <summary>An instance silent for longer than this is considered closed.</summary>
    public const double StaleAfterSec = 60;
    public bool IsStale => (DateTime.UtcNow - LastSeenUtc).TotalSeconds > StaleAfterSec;
}
