namespace HamClock.Core.WsjtX;

/// <summary>WSJT-X UDP protocol constants.</summary>
public static partial class WsjtxProtocol
{
    public const uint Magic = 0xADBCCBDA;
    public const int Schema = 2;
}

public enum WsjtxMessageType
{
    Heartbeat = 0,
    Status = 1,
    Decode = 2,
    Clear = 3,
    Reply = 4,
    Replay = 6,
    HaltTx = 8,
    FreeText = 9,
    WsprDecode = 10,
    Location = 11,
    LoggedAdif = 12,
    HighlightCallsign = 13,
    SwitchConfiguration = 14,
    Configure = 15,
}

/// <summary>Keyboard modifiers carried in a Reply message.</summary>
[Flags]
public enum WsjtxReplyModifiers : byte
{
    None = 0,
    ShiftClick = 0x01,
    CtrlClick = 0x02,
    AltClick = 0x04,
}
