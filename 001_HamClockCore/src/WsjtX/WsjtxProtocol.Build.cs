namespace HamClock.Core.WsjtX;

public static partial class WsjtxProtocol
{
    /// <summary>
    /// Magic + schema + message type + client Id. Requests to the instance must carry a
    /// target Id.
    /// </summary>
    private static WsjtxWriter Header(WsjtxMessageType type, string id, int schema = Schema)
    {
        // Field order is fixed by the wire format: magic, schema, type, then the id as a QString.
        var w = new WsjtxWriter();
        w.WriteUInt32(Magic);
        w.WriteUInt32((uint)schema);
        w.WriteUInt32((uint)type);
        w.WriteUtf8(id);
        return w;
    }

    /// <summary>HaltTx - stops transmission of the instance (in autoTxOnly = only auto Tx).</summary>
    public static byte[] BuildHaltTx(string id, bool autoTxOnly = false)
    {
        var w = Header(WsjtxMessageType.HaltTx, id);
        // One byte, 1 = true.
        w.WriteBool(autoTxOnly);
        return w.ToArray();
    }

    /// <summary>
    /// Reply - technically a double-click on a decode in the decode window: opens the QSO
    /// with the given station.
    /// </summary>
    public static byte[] BuildReply(WsjtxDecode d, WsjtxReplyModifiers modifiers = WsjtxReplyModifiers.None)
    {
        var w = Header(WsjtxMessageType.Reply, d.Id);
        // Must stay in the order ParseReply reads: time, SNR, delta time, delta frequency, mode,
        // message, low-confidence flag, modifiers.
        w.WriteQTime(d.Time);
        w.WriteInt32(d.Snr);
        w.WriteDouble(d.DeltaTimeSec);
        w.WriteUInt32(d.DeltaFreqHz);
        w.WriteUtf8(d.Mode);
        w.WriteUtf8(d.Message);
        w.WriteBool(d.LowConfidence);
        w.WriteByte((byte)modifiers);
        return w.ToArray();
    }

    /// <summary>
    /// Free Text - sets the free text field of WSJT-X to the given text.
    /// send: true = replaces and sends immediately; false = only replaces it.
    /// </summary>
    public static byte[] BuildFreeText(string id, string text, bool send = false)
    {
        var w = Header(WsjtxMessageType.FreeText, id);
        w.WriteUtf8(text);
        w.WriteBool(send);
        return w.ToArray();
    }

    /// <summary>Highlight callsign - sets the background/text color of a callsign in the "Band Activity" pane.</summary>
    public static byte[] BuildHighlight(string id, string call, (byte R, byte G, byte B)? background, (byte R, byte G, byte B)? foreground, bool last = false)
    {
        // Written with schema 3, while the other requests use the default 2.
        var w = Header(WsjtxMessageType.HighlightCallsign, id, 3);
        w.WriteUtf8(call);
        // A missing colour still fills the full 11-byte QColor slot with spec 0, so the following
        // fields stay at the expected offsets.
        if (background is { } bg) w.WriteQColor(bg.R, bg.G, bg.B, true); else w.WriteQColor(0, 0, 0, false);
        if (foreground is { } fg) w.WriteQColor(fg.R, fg.G, fg.B, true); else w.WriteQColor(0, 0, 0, false);
        // The last flag is one byte.
        w.WriteByte(last ? (byte)1 : (byte)0);
        return w.ToArray();
    }

    /// <summary>Request for the instance to replay decodes from the file (e.g. for application hubs).</summary>
    public static byte[] BuildReplay(string id) => Header(WsjtxMessageType.Replay, id).ToArray();
}
