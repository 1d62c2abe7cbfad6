/*
 * Decodes WSJT-X UDP datagrams into message objects. Both entry points read the same header
 * through a WsjtxReader: a magic value, a schema number, a message type and a UTF-8 client id.
 * TryPeek stops after the header and rejects schemas other than 2 or 3. Parse skips that schema
 * check and passes the reader by ref to a per-type helper, so each helper continues from where the
 * header ended. Helpers read fields in wire order and use AtEnd checks, so shorter datagrams still
 * yield a message with their trailing fields left at defaults.
 */
namespace HamClock.Core.WsjtX;

public static partial class WsjtxProtocol
{
    /// <summary>
    /// Reads the header: magic, schema, message type and client id (who sent it). Returns false
    /// if this is not a WSJT-X datagram (incorrect magic or schema).
    /// </summary>
    public static bool TryPeek(ReadOnlySpan<byte> data, out WsjtxMessageType type, out string? id)
    {
        type = default;
        id = null;
        try
        {
            var r = new WsjtxReader(data);
            if (r.ReadUInt32() != Magic) return false;
            uint schema = r.ReadUInt32();
            // Only schemas 2 and 3 pass, and the pattern fails before the type is read, so on
            // rejection type stays default.
            if (schema is < 2 or > 3) return false;
            type = (WsjtxMessageType)r.ReadUInt32();
            id = r.ReadUtf8();
            return true;
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ArgumentOutOfRangeException)
        {
            // Only these exception types are caught; others propagate. If the id read fails, type
            // keeps its parsed value even though false is returned.
            return false;
        }
    }

    /// <summary>
    /// Parses a complete datagram into a message object. null = unknown/future type or
    /// a malformed packet (skipped by the caller).
    /// </summary>
    public static WsjtxMessage? Parse(ReadOnlySpan<byte> data)
    {
        WsjtxReader r;
        WsjtxMessageType type;
        string id;
        try
        {
            r = new WsjtxReader(data);
            if (r.ReadUInt32() != Magic) return null;
            // The schema is consumed only to advance the cursor and is not range-checked here.
            r.ReadUInt32(); // schema
            type = (WsjtxMessageType)r.ReadUInt32();
            id = r.ReadUtf8();
            return type switch
            {
                WsjtxMessageType.Heartbeat => ParseHeartbeat(ref r, id),
                WsjtxMessageType.Status => ParseStatus(ref r, id),
                WsjtxMessageType.Decode => ParseDecode(ref r, id),
                WsjtxMessageType.Clear => new WsjtxClear { Id = id, Window = r.AtEnd ? (byte)0 : r.ReadByte() },
                WsjtxMessageType.Reply => ParseReply(ref r, id),
                WsjtxMessageType.LoggedAdif => ParseLoggedAdif(ref r, id),
                _ => null,
            };
        }
        catch
        {
            // This bare catch turns any failure, including ones inside the helpers, into null.
            return null; // malformed packet
        }
    }

    /// <summary>
    /// Both fields are optional, so a header-only heartbeat yields MaxSchema 0 and Version null.
    /// </summary>
    private static WsjtxHeartbeat ParseHeartbeat(ref WsjtxReader r, string id) => new()
    {
        Id = id,
        MaxSchema = r.AtEnd ? 0 : r.ReadUInt32(),
        Version = r.AtEnd ? null : r.ReadUtf8(),
    };

    private static WsjtxStatus ParseStatus(ref WsjtxReader r, string id)
    {
        var s = new WsjtxStatus { Id = id };
        s.DialFreqHz = r.ReadUInt64();
        s.Mode = r.ReadUtf8();
        s.DxCall = r.ReadUtf8();
        s.Report = r.ReadUtf8();
        s.TxMode = r.ReadUtf8();
        s.TxEnabled = r.ReadBool();
        s.Transmitting = r.ReadBool();
        s.Decoding = r.ReadBool();
        // A datagram that ends after Decoding returns here, leaving DeCall, DeLoc and SubMode
        // unset.
        if (r.AtEnd) return s;
        // Fields that are not kept must still be read in order, because every read moves the
        // cursor.
        r.ReadUInt32(); // RxDF
        r.ReadUInt32(); // TxDF
        s.DeCall = r.ReadUtf8();
        s.DeLoc = r.ReadUtf8();
        r.ReadUtf8(); // DX grid
        if (r.AtEnd) return s;
        // The watchdog flag is read only to step over it so that SubMode lines up.
        bool txWatchdog = r.ReadBool();
        s.SubMode = r.AtEnd ? null : r.ReadUtf8();
        bool fastMode = !r.AtEnd && r.ReadBool();
        if (!r.AtEnd) r.ReadByte(); // 0 = normal, 1 = NB, 2 = DXpedition, 3 = Hound
        return s;
    }

    private static WsjtxDecode ParseDecode(ref WsjtxReader r, string id)
    {
        var d = new WsjtxDecode { Id = id };
        d.IsNew = r.ReadBool();
        d.Time = r.ReadQTime();
        d.Snr = r.ReadInt32();
        d.DeltaTimeSec = r.ReadDouble();
        d.DeltaFreqHz = r.ReadUInt32();
        d.Mode = r.ReadUtf8();
        d.Message = r.ReadUtf8();
        // Each trailing flag reads as false when the datagram has already ended.
        d.LowConfidence = !r.AtEnd && r.ReadBool();
        d.IsOffAir = !r.AtEnd && r.ReadBool();
        // Best effort from FT8 structure: [CQ | QRZ | DE] CALL [GRID]
        var tokens = d.Message.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A message with fewer than two tokens leaves DxCall and Grid unset.
        if (tokens.Length >= 2)
        {
            if (tokens[0] == "CQ" || tokens[0] == "QRZ" || tokens[0] == "DE")
            {
                int i = tokens[0] == "CQ" ? 1 : 0;
                // For "CQ DX K1ABC FN42", "DX" has at most four characters and no digit, so CqType
                // becomes "CQ DX", i becomes 2, DxCall is K1ABC and Grid is FN42. For "CQ K1ABC
                // FN42", K1ABC has five characters, so CqType stays "CQ" and i stays 1.
                d.CqType = tokens[0] == "CQ" ? (tokens.Length > 1 && tokens[1].Length <= 4 && !tokens[1].Any(char.IsDigit) ? "CQ " + tokens[1] : "CQ") : tokens[0];
                if (d.CqType != tokens[0]) i = 2;
                if (i < tokens.Length) { d.DxCall = tokens[i]; if (tokens.Length > i + 1 && IsGrid(tokens[i + 1])) d.Grid = tokens[i + 1]; }
            }
            else
            {
                // For a directed message such as "W1AW K1ABC FN42", the second token becomes
                // DxCall and the third becomes Grid if it has the grid shape.
                d.DxCall = tokens[1];
                if (tokens.Length > 2 && IsGrid(tokens[2])) d.Grid = tokens[2];
            }
        }
        return d;
    }

    /// <summary>
    /// The test checks shape only: two letters followed by two digits, so "FN42" passes.
    /// </summary>
    private static bool IsGrid(string t) =>
        t.Length == 4 && char.IsLetter(t[0]) && char.IsLetter(t[1]) && char.IsDigit(t[2]) && char.IsDigit(t[3]);

    /// <summary>
    /// Same field order as a decode without the leading IsNew flag. A missing modifier byte gives
    /// 0.
    /// </summary>
    private static WsjtxReply ParseReply(ref WsjtxReader r, string id) => new()
    {
        Id = id,
        Time = r.ReadQTime(),
        Snr = r.ReadInt32(),
        DeltaTimeSec = r.ReadDouble(),
        DeltaFreqHz = r.ReadUInt32(),
        Mode = r.ReadUtf8(),
        Message = r.ReadUtf8(),
        LowConfidence = !r.AtEnd && r.ReadBool(),
        Modifiers = r.AtEnd ? 0 : (WsjtxReplyModifiers)r.ReadByte(),
    };

    /// <summary>
    /// A datagram that ends after the id gives an empty ADIF string, not null.
    /// </summary>
    private static WsjtxLoggedAdif ParseLoggedAdif(ref WsjtxReader r, string id) => new()
    {
        Id = id,
        Adif = r.AtEnd ? "" : r.ReadUtf8(),
    };
}
