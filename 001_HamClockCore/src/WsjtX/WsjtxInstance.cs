/*
 * Tracks one instance's version, sender endpoint, latest status and last-heard time.
 */
using System.Net;

namespace HamClock.Core.WsjtX;

/// <summary>One WSJT-X program instance, keyed by its advertised id.</summary>
public sealed class WsjtxInstance
{
    internal WsjtxInstance(string id) => Id = id;

    public string Id { get; }
    public string Version { get; internal set; } = "";
    public IPEndPoint? EndPoint { get; internal set; }
    public WsjtxStatus? Status { get; internal set; }
    public DateTime LastSeenUtc { get; internal set; }

    /// <summary>
    /// Becomes stale 40 seconds after LastSeenUtc; with the default LastSeenUtc a new instance is
    /// stale at once.
    /// </summary>
    public bool IsStale => DateTime.UtcNow - LastSeenUtc > TimeSpan.FromSeconds(40);
}
