/*
 * Defines the magic number and default schema written at the start of every datagram header, the
 * numeric message type codes that follow them, and the modifier bit flags a Reply carries.
 */
namespace HamClock.Core.WsjtX;

/// <summary>WSJT-X UDP protocol constants.</summary>
public static partial class WsjtxProtocol
{
    public const uint Magic = 0xADBCCBDA;
    public const int Schema = 2;
}

/// <summary>
/// Written as a UInt32 after the schema; WsjtxService relays request types from Reply onward
/// without parsing them.
/// </summary>
public enum WsjtxMessageType
{
    Heartbeat = 0,
    Status = 1,
    Decode = 2,
    Clear = 3,
    Reply = 4,
    QsoLogged = 5,
    Close = 6,
    Replay = 7,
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
    ShiftClick = 0x02,
    CtrlClick = 0x04,
    AltClick = 0x08,
}
