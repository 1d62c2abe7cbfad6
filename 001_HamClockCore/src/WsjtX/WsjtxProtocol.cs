/*
 * Turns WSJT-X datagrams into typed message records and builds outgoing command datagrams.
 * Inbound, IsWsjtxPacket checks the length and magic, TryPeek reads only the type and id, and
 * Parse reads the full header and then dispatches on the type. Required fields are read
 * unconditionally, and optional trailing fields only while AtEnd is false. Any exception during
 * reading is swallowed, so a truncated or malformed datagram yields false or null rather than a
 * throw. Outbound, each Build method starts from a shared header of Magic, OutSchema, the type and
 * the instance id, then appends its fields in a fixed order and returns the bytes.
 */
using System.Buffers.Binary;

namespace HamClock.Core.WsjtX;

/// <summary>
/// Decoder for WSJT-X's UDP protocol (NetworkMessage.hpp).
///
/// Every datagram starts with a magic number and a schema number; all numbers
/// are big-endian, strings are length-prefixed UTF-8, and the trailing fields
/// of each message are optional (a shorter datagram from an older WSJT-X simply
/// yields null for those fields).
/// </summary>
public static class WsjtxProtocol
{
    /// <summary>
    /// Compared with the first four bytes read big-endian; anything else is not treated as a WSJT-X
    /// datagram.
    /// </summary>
    public const uint Magic = 0xADBCCBDAu;
    /// <summary>
    /// Written into outgoing headers; the schema in incoming datagrams is never checked against it,
    /// only copied into the parsed records.
    /// </summary>
    public const uint OutSchema = 2;

    /// <summary>
    /// Twelve bytes covers magic, schema and type; the id string that follows is not covered, so
    /// later reads can still run short and throw.
    /// </summary>
    public static bool IsWsjtxPacket(ReadOnlySpan<byte> data) =>
        data.Length >= 12 && BinaryPrimitives.ReadUInt32BigEndian(data) == Magic;

    public static bool TryPeek(ReadOnlySpan<byte> data, out WsjtxMessageType type, out string id)
    {
        // Defaults so the out parameters are assigned even when false is returned; callers must
        // check the result before using them.
        type = WsjtxMessageType.Heartbeat;
        id = "";
        if (!IsWsjtxPacket(data)) return false;
        try
        {
            var r = new WsjtxReader(data);
            _ = r.ReadUInt32(); // magic
            _ = r.ReadUInt32(); // schema
            type = (WsjtxMessageType)r.ReadUInt32();
            id = r.ReadUtf8();
            return true;
        }
        catch
        {
            // Any exception from the reader lands here, so a short or malformed id gives false
            // rather than throwing.
            return false;
        }
    }

    /// <summary>Parse a datagram. Returns null if it isn't a WSJT-X message at all.</summary>
    public static WsjtxMessage? Parse(ReadOnlySpan<byte> data)
    {
        if (!IsWsjtxPacket(data)) return null;
        try
        {
            var r = new WsjtxReader(data);
            // The magic was already verified by IsWsjtxPacket, so it is skipped.
            _ = r.ReadUInt32();
            // Kept only to stamp onto the returned record; parsing never branches on it, and
            // optional fields are detected by AtEnd instead.
            uint schema = r.ReadUInt32();
            // The cast accepts any value; numbers without a case below fall to default and come
            // back as WsjtxOther.
            var type = (WsjtxMessageType)r.ReadUInt32();
            string id = r.ReadUtf8();

            switch (type)
            {
                case WsjtxMessageType.Heartbeat:
                {
                    // Each heartbeat field is read only while bytes remain, so a datagram ending
                    // after the id gives max 0 and an empty version and revision.
                    uint max = r.AtEnd ? 0 : r.ReadUInt32();
                    string version = r.AtEnd ? "" : r.ReadUtf8();
                    string revision = r.AtEnd ? "" : r.ReadUtf8();
                    return new WsjtxHeartbeat(schema, id, max, version, revision);
                }
                case WsjtxMessageType.Status:
                    return ParseStatus(ref r, schema, id);

                case WsjtxMessageType.Decode:
                    {
                        // Fields up to Message are required; if the datagram ends early, the
                        // reader's exception is caught below and Parse returns null.
                        var d = new WsjtxDecode(schema, id)
                        {
                            IsNew = r.ReadBool(),
                            Time = r.ReadQTime(),
                            Snr = r.ReadInt32(),
                            DeltaTime = r.ReadDouble(),
                            DeltaFrequency = r.ReadUInt32(),
                            Mode = r.ReadUtf8(),
                            Message = r.ReadUtf8(),
                        };
                        // Checked one at a time in wire order: a datagram carrying LowConfidence
                        // but not OffAir keeps OffAir at its default.
                        if (!r.AtEnd) d = d with { LowConfidence = r.ReadBool() };
                        if (!r.AtEnd) d = d with { OffAir = r.ReadBool() };
                        return d;
                    }

                case WsjtxMessageType.Clear:
                    // An absent trailing byte is read as 0.
                    return new WsjtxClear(schema, id, r.AtEnd ? (byte)0 : r.ReadByte());

                case WsjtxMessageType.QsoLogged:
                    return ParseQsoLogged(ref r, schema, id);

                case WsjtxMessageType.Close:
                    return new WsjtxClose(schema, id);

                case WsjtxMessageType.WsprDecode:
                    {
                        // Every field through PowerDbm is required; only OffAir is optional.
                        var w = new WsjtxWsprDecode(schema, id)
                        {
                            IsNew = r.ReadBool(),
                            Time = r.ReadQTime(),
                            Snr = r.ReadInt32(),
                            DeltaTime = r.ReadDouble(),
                            FrequencyHz = r.ReadUInt64(),
                            Drift = r.ReadInt32(),
                            Callsign = r.ReadUtf8(),
                            Grid = r.ReadUtf8(),
                            PowerDbm = r.ReadInt32(),
                        };
                        if (!r.AtEnd) w = w with { OffAir = r.ReadBool() };
                        return w;
                    }

                case WsjtxMessageType.LoggedAdif:
                    // The ADIF text is required; without it the read fails and null is returned.
                    return new WsjtxLoggedAdif(schema, id, r.ReadUtf8());

                default:
                    // Unknown or unhandled types keep their header, but the rest of the payload is
                    // not read.
                    return new WsjtxOther(type, schema, id);
            }
        }
        catch
        {
            return null; // truncated junk
        }
    }

    /// <summary>
    /// Required fields are read first, then optional groups in wire order, returning as soon as the
    /// data runs out so every later field keeps its record default. Fields within one group are
    /// read together, so a datagram cut mid-group throws and Parse returns null. For example, a
    /// datagram ending after DxGrid comes back with RxDf through DxGrid filled and TxWatchdog
    /// onward defaulted.
    /// </summary>
    private static WsjtxStatus ParseStatus(ref WsjtxReader r, uint schema, string id)
    {
        var s = new WsjtxStatus(schema, id)
        {
            DialFrequencyHz = r.ReadUInt64(),
            Mode = r.ReadUtf8(),
            DxCall = r.ReadUtf8(),
            Report = r.ReadUtf8(),
            TxMode = r.ReadUtf8(),
            TxEnabled = r.ReadBool(),
            Transmitting = r.ReadBool(),
            Decoding = r.ReadBool(),
        };
        if (r.AtEnd) return s;
        // RxDf and TxDf form one group: a datagram with RxDf but no TxDf is rejected rather than
        // half-filled.
        s = s with { RxDf = r.ReadUInt32(), TxDf = r.ReadUInt32() };
        if (r.AtEnd) return s;
        // The three strings are likewise read as a unit.
        s = s with { DeCall = r.ReadUtf8(), DeGrid = r.ReadUtf8(), DxGrid = r.ReadUtf8() };
        if (r.AtEnd) return s;
        s = s with { TxWatchdog = r.ReadBool() };
        if (r.AtEnd) return s;
        s = s with { SubMode = r.ReadUtf8() };
        if (r.AtEnd) return s;
        s = s with { FastMode = r.ReadBool() };
        if (r.AtEnd) return s;
        s = s with { SpecialOperationMode = r.ReadByte() };
        if (r.AtEnd) return s;
        s = s with { FrequencyTolerance = r.ReadUInt32() };
        if (r.AtEnd) return s;
        s = s with { TrPeriod = r.ReadUInt32() };
        if (r.AtEnd) return s;
        s = s with { ConfigurationName = r.ReadUtf8() };
        if (r.AtEnd) return s;
        return s with { TxMessage = r.ReadUtf8() };
    }

    /// <summary>
    /// Uses the same early-return pattern as ParseStatus: ten required fields, then optional groups
    /// ending with PropagationMode.
    /// </summary>
    private static WsjtxQsoLogged ParseQsoLogged(ref WsjtxReader r, uint schema, string id)
    {
        var q = new WsjtxQsoLogged(schema, id)
        {
            TimeOffUtc = r.ReadQDateTime(),
            DxCall = r.ReadUtf8(),
            DxGrid = r.ReadUtf8(),
            TxFrequencyHz = r.ReadUInt64(),
            Mode = r.ReadUtf8(),
            ReportSent = r.ReadUtf8(),
            ReportReceived = r.ReadUtf8(),
            TxPower = r.ReadUtf8(),
            Comments = r.ReadUtf8(),
            Name = r.ReadUtf8(),
        };
        if (r.AtEnd) return q;
        q = q with { TimeOnUtc = r.ReadQDateTime() };
        if (r.AtEnd) return q;
        // Operator, own call and own grid are read together, so a cut inside them yields null.
        q = q with { OperatorCall = r.ReadUtf8(), MyCall = r.ReadUtf8(), MyGrid = r.ReadUtf8() };
        if (r.AtEnd) return q;
        // The two exchange strings form one group as well.
        q = q with { ExchangeSent = r.ReadUtf8(), ExchangeReceived = r.ReadUtf8() };
        if (r.AtEnd) return q;
        return q with { PropagationMode = r.ReadUtf8() };
    }

    // --- writers -----------------------------------------------------------

    private static WsjtxWriter Header(WsjtxMessageType type, string id) => new WsjtxWriter()
        .WriteUInt32(Magic)
        .WriteUInt32(OutSchema)
        .WriteUInt32((uint)type)
        .WriteUtf8(id);

    /// <summary>Tell WSJT-X to reply to a station (double-click of a decode).</summary>
    public static byte[] BuildReply(WsjtxDecode d, WsjtxReplyModifiers modifiers = WsjtxReplyModifiers.None) =>
        Header(WsjtxMessageType.Reply, d.Id)
            .WriteQTime(d.Time)
            .WriteInt32(d.Snr)
            .WriteDouble(d.DeltaTime)
            .WriteUInt32(d.DeltaFrequency)
            .WriteUtf8(d.Mode)
            .WriteUtf8(d.Message)
            .WriteBool(d.LowConfidence)
            .WriteByte((byte)modifiers)
            .ToArray();

    /// <summary>HaltTx; pass false to stop transmitting now, true to stop at end of period.</summary>
    public static byte[] BuildHaltTx(string id, bool autoTxOnly) =>
        Header(WsjtxMessageType.HaltTx, id).WriteBool(autoTxOnly).ToArray();

    /// <summary>Put a free-text message into the TX box; send=true also triggers the transmit.</summary>
    public static byte[] BuildFreeText(string id, string text, bool send) =>
        Header(WsjtxMessageType.FreeText, id).WriteUtf8(text).WriteBool(send).ToArray();

    /// <summary>Ask WSJT-X to change its grid locator.</summary>
    public static byte[] BuildLocation(string id, string grid) =>
        Header(WsjtxMessageType.Location, id).WriteUtf8(grid).ToArray();

    /// <summary>Highlight (or un-highlight, with null colours) a call in WSJT-X's Band Activity.</summary>
    public static byte[] BuildHighlight(string id, string call,
        (byte R, byte G, byte B)? background, (byte R, byte G, byte B)? foreground,
        bool highlightLast = true) =>
        Header(WsjtxMessageType.HighlightCallsign, id)
            .WriteUtf8(call)
            .WriteQColor(background?.R ?? 0, background?.G ?? 0, background?.B ?? 0, background != null)
            .WriteQColor(foreground?.R ?? 0, foreground?.G ?? 0, foreground?.B ?? 0, foreground != null)
            .WriteBool(highlightLast)
            .ToArray();

    /// <summary>Encode a full Status message with all optional fields.</summary>
    public static byte[] BuildStatus(WsjtxStatus s) =>
        Header(WsjtxMessageType.Status, s.Id)
            .WriteUInt64(s.DialFrequencyHz)
            .WriteUtf8(s.Mode)
            .WriteUtf8(s.DxCall)
            .WriteUtf8(s.Report)
            .WriteUtf8(s.TxMode)
            .WriteBool(s.TxEnabled)
            .WriteBool(s.Transmitting)
            .WriteBool(s.Decoding)
            .WriteUInt32(s.RxDf)
            .WriteUInt32(s.TxDf)
            .WriteUtf8(s.DeCall)
            .WriteUtf8(s.DeGrid)
            .WriteUtf8(s.DxGrid)
            .WriteBool(s.TxWatchdog)
            .WriteUtf8(s.SubMode)
            .WriteBool(s.FastMode)
            .WriteByte(s.SpecialOperationMode)
            .WriteUInt32(s.FrequencyTolerance)
            .WriteUInt32(s.TrPeriod)
            .WriteUtf8(s.ConfigurationName)
            .WriteUtf8(s.TxMessage)
            .ToArray();

    /// <summary>Ask WSJT-X to resend its current decodes.</summary>
    public static byte[] BuildReplay(string id) =>
        Header(WsjtxMessageType.Replay, id).ToArray();

    /// <summary>Heartbeat advertising maximum schema 3, the given version and an empty revision.</summary>
    public static byte[] BuildHeartbeat(string id, string version) =>
        Header(WsjtxMessageType.Heartbeat, id)
            .WriteUInt32(3)
            .WriteUtf8(version)
            .WriteUtf8("")
            .ToArray();
}
