namespace HamClock.Core.WsjtX;

public class WsjtxMessage
{
    /// <summary>
    /// Id of the WSJT-X instance that sent the datagram or, for requests, of the instance it is
    /// addressed to.
    /// </summary>
    public string Id { get; set; } = "";
}

/// <summary>Heartbeat - sent periodically by every WSJT-X instance.</summary>
public sealed class WsjtxHeartbeat : WsjtxMessage
{
    /// <summary>
    /// 0 when the heartbeat ends before this field.
    /// </summary>
    public uint MaxSchema { get; set; }
    public string? Version { get; set; }
}

/// <summary>Status of a WSJT-X instance (frequency, mode, Tx state, last logged QSO...).</summary>
public sealed class WsjtxStatus : WsjtxMessage
{
    public ulong DialFreqHz { get; set; }
    /// <summary>Mode: FT8, FT4, JT65, JT9, WSPR, Q65, MSK144, FST4W... (string mode).</summary>
    public string Mode { get; set; } = "";
    public string DxCall { get; set; } = "";
    public string Report { get; set; } = "";
    public string TxMode { get; set; } = "";
    public bool Transmitting { get; set; }
    public bool Decoding { get; set; }
    public bool TxEnabled { get; set; }
    public string? DeCall { get; set; }
    public string? DeLoc { get; set; }
    public string Sent { get; set; } = "";
    public string Received { get; set; } = "";
    public bool DxLocked { get; set; }
    public string? LastQsoTime { get; set; }
    /// <summary>
    /// Set only when the watchdog flag is on and the wire value is not 0xFFFFFFFF.
    /// </summary>
    public ulong? TxWatchdogSec { get; set; }
    public string? SubMode { get; set; }
}

/// <summary>Decoded station (FT8/FT4/WSPR message from the band).</summary>
public sealed class WsjtxDecode : WsjtxMessage
{
    public bool IsNew { get; set; }
    /// <summary>
    /// null when the wire value is 0xFFFFFFFF.
    /// </summary>
    public TimeSpan? Time { get; set; }
    public int Snr { get; set; }
    public double DeltaTimeSec { get; set; }
    public uint DeltaFreqHz { get; set; }
    public string Mode { get; set; } = "";
    /// <summary>Raw decoded message text (e.g. "CQ SP9XYZ JO70").</summary>
    public string Message { get; set; } = "";
    /// <summary>
    /// This flag and IsOffAir default to false when the datagram ends before them.
    /// </summary>
    public bool LowConfidence { get; set; }
    public bool IsOffAir { get; set; }

    // Parsed from the message text (heuristic, for the display):
    /// <summary>Sender callsign (the second "word" of an FT8 message).</summary>
    public string? DxCall { get; set; }
    public string? CqType { get; set; } // "CQ", "CQ DX", "CQ NA", "QRZ", station suffix...
    public string? Grid { get; set; }   // 4-character Maidenhead locator
    /// <summary>
    /// Also true for QRZ and DE messages, since CqType then holds that word.
    /// </summary>
    public bool IsCallingCq => CqType != null;
}

/// <summary>Requested instance clear (0 = decode window, 1 = band activity, 2 = all).</summary>
public sealed class WsjtxClear : WsjtxMessage
{
    /// <summary>
    /// 0 when the datagram ends before this byte.
    /// </summary>
    public byte Window { get; set; }
}

/// <summary>Instance closed.</summary>
public sealed class WsjtxClose : WsjtxMessage
{
}

/// <summary>Tx message to the specified band station (e.g. double-click on a decode).</summary>
public sealed class WsjtxReply : WsjtxMessage
{
    /// <summary>
    /// Fields follow the same order that BuildReply writes and ParseReply reads.
    /// </summary>
    public TimeSpan? Time { get; set; }
    public int Snr { get; set; }
    public double DeltaTimeSec { get; set; }
    public uint DeltaFreqHz { get; set; }
    public string Mode { get; set; } = "";
    public string Message { get; set; } = "";
    public bool LowConfidence { get; set; }
    public WsjtxReplyModifiers Modifiers { get; set; }
}

/// <summary>ADIF state of a logged QSO (received after Log QSO).</summary>
public sealed class WsjtxLoggedAdif : WsjtxMessage
{
    public string Adif { get; set; } = "";
}
