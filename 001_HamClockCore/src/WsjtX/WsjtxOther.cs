/*
 * Covers any message type given by the caller, carrying only schema and id.
 */
namespace HamClock.Core.WsjtX;

public sealed record WsjtxOther(WsjtxMessageType Type, uint Schema, string Id) : WsjtxMessage(Type, Schema, Id);
