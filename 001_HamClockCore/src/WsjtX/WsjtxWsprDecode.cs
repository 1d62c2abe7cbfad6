/*
 * Represents a WsprDecode message with its type fixed. Its decode fields are init-only, text
 * fields start empty and Time is null when unset.
 */
namespace HamClock.Core.WsjtX;

public sealed record WsjtxWsprDecode(uint Schema, string Id) : WsjtxMessage(WsjtxMessageType.WsprDecode, Schema, Id)
{
    public bool IsNew { get; init; }
    public TimeSpan? Time { get; init; }
    public int Snr { get; init; }
    public double DeltaTime { get; init; }
    public ulong FrequencyHz { get; init; }
    public int Drift { get; init; }
    public string Callsign { get; init; } = "";
    public string Grid { get; init; } = "";
    public int PowerDbm { get; init; }
    public bool OffAir { get; init; }
}
