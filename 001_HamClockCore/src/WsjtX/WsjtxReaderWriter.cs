using System.Buffers.Binary;
using System.Text;

namespace HamClock.Core.WsjtX;

/// <summary>
/// Reader of the big-endian binary format of the WSJT-X network protocol
/// (UDP datagrams: magic + schema + message type + client id + payload).
/// </summary>
public ref struct WsjtxReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _pos;

    public WsjtxReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _pos = 0;
    }

    public int Position => _pos;
    public int Remaining => _data.Length - _pos;
    public bool AtEnd => _pos >= _data.Length;

    /// <summary>
    /// Every read goes through here, so reading past the end always throws EndOfStreamException.
    /// </summary>
    private ReadOnlySpan<byte> Take(int n)
    {
        if (n < 0 || _pos + n > _data.Length)
            throw new EndOfStreamException("pakiet WSJT-X za krótki");
        var s = _data.Slice(_pos, n);
        _pos += n;
        return s;
    }

    public byte ReadByte() => Take(1)[0];
    public bool ReadBool() => ReadByte() != 0;
    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
    public int ReadInt32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
    public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));
    public long ReadInt64() => BinaryPrimitives.ReadInt64BigEndian(Take(8));
    public double ReadDouble() => BinaryPrimitives.ReadDoubleBigEndian(Take(8));
    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));

    /// <summary>QString: 4-byte length + UTF-8; 0xFFFFFFFF = null. Empty string = "".</summary>
    public string ReadUtf8()
    {
        uint len = ReadUInt32();
        // The null marker and a zero length both return "", so callers never get null from here.
        if (len == 0xFFFFFFFF || len == 0) return "";
        // The cap also keeps the value positive after the (int) cast below.
        if (len > 1_000_000) throw new InvalidDataException("niepoprawna długość tekstu");
        return Encoding.UTF8.GetString(Take((int)len));
    }

    /// <summary>QTime: milliseconds from midnight; 0xFFFFFFFF = null.</summary>
    public TimeSpan? ReadQTime()
    {
        uint ms = ReadUInt32();
        // Example: 45_000_000 ms gives 12:30:00.
        return ms == 0xFFFFFFFF ? null : TimeSpan.FromMilliseconds(ms);
    }

    /// <summary>
    /// QDateTime (Qt DataStream): Julian day (Int64), milliseconds
    /// from midnight, timezone spec (0 = local, 1 = UTC, 2 = +offset in seconds, 3 = ID).
    /// </summary>
    public DateTime? ReadQDateTime()
    {
        // All fields are consumed before the range check, so the position stays correct even when
        // null is returned.
        long jd = ReadInt64();
        var time = ReadQTime();
        byte spec = ReadByte();
        int offsetSec = 0;
        // Only spec 2 and spec 3 carry extra bytes: an Int32 offset, or a zone-name QString.
        if (spec == 2) offsetSec = ReadInt32();
        else if (spec == 3) ReadUtf8();
        if (jd <= 0 || jd > 5_373_484L) return null; // null / beyond DateTime.MaxValue
        // 2_440_588 is the Julian day of 1970-01-01, so jd 2_440_589 with 43_200_000 ms gives
        // 1970-01-02 12:00.
        var dt = DateTime.UnixEpoch.AddDays(jd - 2_440_588L).Add(time ?? TimeSpan.Zero);
        // Spec 0 is converted using this machine's time zone. For spec 2, an offset of +3600 at
        // 12:00 gives 11:00 UTC.
        return spec switch
        {
            0 => DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime(),
            2 => DateTime.SpecifyKind(dt.AddSeconds(-offsetSec), DateTimeKind.Utc),
            _ => DateTime.SpecifyKind(dt, DateTimeKind.Utc),
        };
    }

    /// <summary>QColor serialization: 1-byte spec + ushort A,R,G,B,pad (11 bytes) - skipped.</summary>
    public void SkipQColor() => Take(11);
}

/// <summary>
/// Writer of the WSJT-X UDP protocol format (big-endian). Produces datagrams the external
/// program understands - we send requests (Reply, HaltTx, FreeText, Highlight, ...) to WSJT-X.
/// </summary>
public sealed class WsjtxWriter
{
    private readonly MemoryStream _ms = new(256);
    /// <summary>
    /// Scratch buffer for the fixed-size writes; 8 bytes covers the largest of them.
    /// </summary>
    private readonly byte[] _buf = new byte[8];

    public WsjtxWriter WriteUInt32(uint v) { BinaryPrimitives.WriteUInt32BigEndian(_buf, v); _ms.Write(_buf, 0, 4); return this; }
    public WsjtxWriter WriteInt32(int v) { BinaryPrimitives.WriteInt32BigEndian(_buf, v); _ms.Write(_buf, 0, 4); return this; }
    public WsjtxWriter WriteUInt64(ulong v) { BinaryPrimitives.WriteUInt64BigEndian(_buf, v); _ms.Write(_buf, 0, 8); return this; }
    public WsjtxWriter WriteDouble(double v) { BinaryPrimitives.WriteDoubleBigEndian(_buf, v); _ms.Write(_buf, 0, 8); return this; }
    public WsjtxWriter WriteUInt16(ushort v) { BinaryPrimitives.WriteUInt16BigEndian(_buf, v); _ms.Write(_buf, 0, 2); return this; }
    public WsjtxWriter WriteByte(byte v) { _ms.WriteByte(v); return this; }
    public WsjtxWriter WriteBool(bool v) => WriteByte(v ? (byte)1 : (byte)0);

    /// <summary>QString: 0xFFFFFFFF = null, otherwise 4-byte length + UTF-8.</summary>
    public WsjtxWriter WriteUtf8(string? s)
    {
        if (s == null) return WriteUInt32(0xFFFFFFFF);
        var bytes = Encoding.UTF8.GetBytes(s);
        WriteUInt32((uint)bytes.Length);
        _ms.Write(bytes);
        return this;
    }

    /// <summary>
    /// Clamped to 0..86_399_999, the last millisecond of a day, so a 25 h span is written as
    /// 23:59:59.999.
    /// </summary>
    public WsjtxWriter WriteQTime(TimeSpan? t) =>
        WriteUInt32(t == null ? 0xFFFFFFFF : (uint)Math.Clamp((long)t.Value.TotalMilliseconds, 0, 86_399_999));

    /// <summary>QColor RGB: spec=1 (0 = invalid), alpha=FFFF, pad=0.</summary>
    public WsjtxWriter WriteQColor(byte r, byte g, byte b, bool valid = true)
    {
        // An invalid colour still writes all 11 bytes, the same size SkipQColor consumes.
        WriteByte(valid ? (byte)1 : (byte)0);
        WriteUInt16(0xFFFF);
        // Multiplying by 257 maps 0..255 onto 0..65535: 255 becomes 0xFFFF and 128 becomes 0x8080.
        WriteUInt16((ushort)(r * 257));
        WriteUInt16((ushort)(g * 257));
        WriteUInt16((ushort)(b * 257));
        WriteUInt16(0);
        return this;
    }

    public byte[] ToArray() => _ms.ToArray();
}
