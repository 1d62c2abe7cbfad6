/*
 * Immutable records model the WSJT-X UDP message kinds. Each derived record passes its own fixed
 * WsjtxMessageType to the shared header, so Type always matches the concrete record, and record
 * equality compares every field.
 */
using System;

namespace HamClock.Core.WsjtX
{
    /// <summary>
    /// Common header of every WSJT-X UDP message: its type, the schema it was written in and the
    /// sender's id.
    /// </summary>
    public abstract record WsjtxMessage(WsjtxMessageType Type, uint Schema, string Id);

    /// <summary>
    /// Every field is positional, so a heartbeat can only be built with all five values supplied.
    /// </summary>
    public sealed record WsjtxHeartbeat(uint Schema, string Id, uint MaxSchema, string Version, string Revision)
                : WsjtxMessage(WsjtxMessageType.Heartbeat, Schema, Id);

    /// <summary>
    /// Only the header is positional and the rest are init-only, so an object initializer can set
    /// any subset. Unset fields keep their defaults of zero, false or the empty string, and strings
    /// are never null unless null is assigned.
    /// </summary>
    public sealed record WsjtxStatus(uint Schema, string Id)
         : WsjtxMessage(WsjtxMessageType.Status, Schema, Id)
    {
        public ulong DialFrequencyHz { get; init; }

        public string Mode { get; init; } = "";

        public string DxCall { get; init; } = "";

        public string Report { get; init; } = "";

        public string TxMode { get; init; } = "";

        public bool TxEnabled { get; init; }

        public bool Transmitting { get; init; }

        public bool Decoding { get; init; }

        public uint RxDf { get; init; }

        public uint TxDf { get; init; }

        public string DeCall { get; init; } = "";

        public string DeGrid { get; init; } = "";

        public string DxGrid { get; init; } = "";

        public bool TxWatchdog { get; init; }

        public string SubMode { get; init; } = "";

        public bool FastMode { get; init; }

        public byte SpecialOperationMode { get; init; }

        public uint FrequencyTolerance { get; init; }

        public uint TrPeriod { get; init; }

        public string ConfigurationName { get; init; } = "";

        public string TxMessage { get; init; } = "";
    }

    public sealed record WsjtxDecode(uint Schema, string Id) : WsjtxMessage(WsjtxMessageType.Decode, Schema, Id)
    {
        public bool IsNew { get; init; }

        /// <summary>
        /// Unlike the other fields this is nullable, so it stays null when no time is set and
        /// consumers must handle that case.
        /// </summary>
        public TimeSpan? Time { get; init; }

        public int Snr { get; init; }

        public double DeltaTime { get; init; }

        public uint DeltaFrequency { get; init; }

        public string Mode { get; init; } = "";
        public string Message { get; init; } = "";

        public bool LowConfidence { get; init; }

        public bool OffAir { get; init; }
    }

    /// <summary>
    /// Window travels in the constructor, and any byte value is accepted.
    /// </summary>
    public sealed record WsjtxClear(uint Schema, string Id, byte Window) : WsjtxMessage(WsjtxMessageType.Clear, Schema, Id);
}
