/*
 * Represents a QsoLogged message with its type fixed. The logged contact's fields are init-only
 * and start as empty strings, zero or null times, so an unset text field is never null.
 */
namespace HamClock.Core.WsjtX;

public sealed record WsjtxQsoLogged(uint Schema, string Id) : WsjtxMessage(WsjtxMessageType.QsoLogged, Schema, Id)
{
    /// <summary>
    /// Null when no off time is set, unlike the text fields, which fall back to empty.
    /// </summary>
    public DateTime? TimeOffUtc { get; init; }
    public string DxCall { get; init; } = "";
    public string DxGrid { get; init; } = "";
    /// <summary>
    /// In hertz; zero when it is not set.
    /// </summary>
    public ulong TxFrequencyHz { get; init; }
    public string Mode { get; init; } = "";
    public string ReportSent { get; init; } = "";
    public string ReportReceived { get; init; } = "";
    public string TxPower { get; init; } = "";
    public string Comments { get; init; } = "";
    public string Name { get; init; } = "";
    public DateTime? TimeOnUtc { get; init; }
    public string OperatorCall { get; init; } = "";
    public string MyCall { get; init; } = "";
    public string MyGrid { get; init; } = "";
    public string ExchangeSent { get; init; } = "";
    public string ExchangeReceived { get; init; } = "";
    public string PropagationMode { get; init; } = "";
}
