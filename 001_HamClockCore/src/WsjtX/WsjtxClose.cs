/*
 * Represents a Close message with its type fixed, carrying only schema and id.
 */
namespace HamClock.Core.WsjtX;

public sealed record WsjtxClose(uint Schema, string Id) : WsjtxMessage(WsjtxMessageType.Close, Schema, Id);
