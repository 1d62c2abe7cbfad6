/*
 * Represents a LoggedAdif message with its type fixed, adding the raw Adif text.
 */
namespace HamClock.Core.WsjtX;

public sealed record WsjtxLoggedAdif(uint Schema, string Id, string Adif) : WsjtxMessage(WsjtxMessageType.LoggedAdif, Schema, Id);
