// Stand-in for WSJT-X: sends its UDP network messages (NetworkMessage.hpp: QDataStream,
// big-endian, magic 0xadbccbda, schema 2) to 127.0.0.1:2237 (or the host:port given as the
// first argument), with a Heartbeat every 15 s, and prints the Reply and Halt Tx requests
// that come back. Commands, one per line on stdin:
//   status <dialHz> <mode> <deCall> <deGrid> [<dxCall> [<dxGrid>]]  e.g. status 14074000 FT8 K1ABC FN42
//   decode <snr> <dt> <df> <message...>                            e.g. decode -12 0.3 1234 CQ DL1XYZ JO62
//   tx on|off          TX enabled and transmitting, sent as a Status
//   clear              Clear (both windows)
//   logged <dxCall> <dxGrid> <rstSent> <rstRcvd>                   QSO Logged, on the status frequency and mode
// A Reply sets the DX call and grid from the decode and enables TX, a Halt Tx disables it,
// as WSJT-X does; both answer with a Status. End of input sends Close.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

var ic = CultureInfo.InvariantCulture;
const string Id = "WSJT-X";
var target = IPEndPoint.Parse(args.Length > 0 ? args[0] : "127.0.0.1:2237");
using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
var lk = new Lock();
ulong dial = 14074000;
string mode = "FT8", deCall = "", deGrid = "", dxCall = "", dxGrid = "";
bool txOn = false;

_ = Task.Run(async () =>
{
    while (true)
    {
        Send(Msg(0).U32(3).Str("2.7.0").Str(""));
        await Task.Delay(15000);
    }
});
_ = Task.Run(async () =>
{
    while (true)
    {
        var r = await udp.ReceiveAsync();
        var d = new Reader(r.Buffer);
        if (d.U32() != 0xadbccbda)
            continue;
        d.U32();
        var type = d.U32();
        d.Str();
        if (type == 4)
        {
            var ms = d.U32();
            string text = $"Reply: {TimeSpan.FromMilliseconds(ms):hh\\:mm\\:ss} snr {d.I32()} dt {d.F64().ToString(ic)} df {d.U32()} mode {d.Str()} \"{d.Str(out var message)}\" low {d.U8()} mods {d.U8()}";
            Console.WriteLine(text);
            var w = message.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // "CQ DX DL1XYZ JO62" names the caller third, "CQ DL1XYZ JO62" and "K1ABC DL1XYZ -12" second.
            var i = w.Length > 3 && w[0] == "CQ" && !w[1].Any(char.IsDigit) ? 2 : 1;
            if (w.Length > i)
            {
                lock (lk)
                {
                    dxCall = w[i];
                    dxGrid = w.Length > i + 1 && w[i + 1].Length == 4 && char.IsLetter(w[i + 1][0]) && char.IsDigit(w[i + 1][3]) ? w[i + 1] : "";
                    txOn = true;
                }
                SendStatus();
            }
        }
        else if (type == 8)
        {
            Console.WriteLine($"Halt Tx: auto only {d.U8()}");
            lock (lk)
                txOn = false;
            SendStatus();
        }
        else
        {
            Console.WriteLine($"message type {type}");
        }
    }
});

Console.WriteLine($"WSJT-X stand-in: sending to {target} from {udp.Client.LocalEndPoint}");
while (Console.ReadLine() is { } line)
{
    var p = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (p.Length == 0)
        continue;
    try
    {
        switch (p[0].ToLowerInvariant())
        {
            case "status" when p.Length >= 5:
                lock (lk)
                {
                    dial = ulong.Parse(p[1], ic);
                    (mode, deCall, deGrid) = (p[2].ToUpperInvariant(), p[3].ToUpperInvariant(), p[4]);
                    dxCall = p.Length > 5 ? p[5].ToUpperInvariant() : "";
                    dxGrid = p.Length > 6 ? p[6] : "";
                }
                SendStatus();
                break;
            case "decode" when p.Length >= 5:
                // Decode: new, time of day, snr, dt, df, mode code, message, low confidence, off air.
                Send(Msg(2).U8(1).U32((uint)DateTime.UtcNow.TimeOfDay.TotalMilliseconds).I32(int.Parse(p[1], ic))
                    .F64(double.Parse(p[2], ic)).U32(uint.Parse(p[3], ic)).Str(ModeCode()).Str(string.Join(' ', p[4..])).U8(0).U8(0));
                break;
            case "tx" when p.Length >= 2:
                lock (lk)
                    txOn = p[1].Equals("on", StringComparison.OrdinalIgnoreCase);
                SendStatus();
                break;
            case "clear":
                Send(Msg(3).U8(2));
                break;
            case "logged" when p.Length >= 5:
                var now = DateTime.UtcNow;
                Writer m;
                lock (lk)
                    m = Msg(5).Time(now).Str(p[1].ToUpperInvariant()).Str(p[2]).U64(dial + 1500).Str(mode).Str(p[3]).Str(p[4])
                        .Str("").Str("").Str("").Time(now.AddMinutes(-1)).Str("").Str(deCall).Str(deGrid).Str("").Str("").Str("");
                Send(m);
                break;
            default:
                throw new FormatException();
        }
    }
    catch (FormatException)
    {
        Console.WriteLine("? status <dialHz> <mode> <deCall> <deGrid> [dxCall [dxGrid]] | decode <snr> <dt> <df> <message> | tx on|off | clear | logged <call> <grid> <sent> <rcvd>");
    }
}
Send(Msg(6));

// WSJT-X's one-character mode codes in Decode messages.
string ModeCode() => mode switch
{
    "FT8" => "~", "FT4" => "+", "JT65" => "#", "JT9" => "@", "Q65" => ":", "MSK144" => "&", _ => mode,
};

void SendStatus()
{
    Writer m;
    // Status: dial, mode, dx call, report, tx mode, tx enabled, transmitting, decoding, rx df, tx df,
    // de call, de grid, dx grid, tx watchdog, sub-mode, fast mode, special operation, frequency
    // tolerance, T/R period, configuration name, tx message.
    lock (lk)
        m = Msg(1).U64(dial).Str(mode).Str(dxCall).Str("").Str(mode).U8(txOn ? (byte)1 : (byte)0).U8(txOn ? (byte)1 : (byte)0).U8(0)
            .U32(1500).U32(1500).Str(deCall).Str(deGrid).Str(dxGrid).U8(0).Str("").U8(0).U8(0).U32(uint.MaxValue)
            .U32(mode == "FT4" ? 7u : 15u).Str("Default").Str(dxCall.Length > 0 ? $"{dxCall} {deCall} {deGrid}" : "");
    Send(m);
}

Writer Msg(uint type) => new Writer().U32(0xadbccbda).U32(2).U32(type).Str(Id);

void Send(Writer w)
{
    var b = w.Bytes();
    udp.Send(b, b.Length, target);
}

sealed class Writer
{
    private readonly MemoryStream _ms = new();

    public Writer U8(byte v) { _ms.WriteByte(v); return this; }
    public Writer U32(uint v) => Put(4, s => BinaryPrimitives.WriteUInt32BigEndian(s, v));
    public Writer I32(int v) => Put(4, s => BinaryPrimitives.WriteInt32BigEndian(s, v));
    public Writer U64(ulong v) => Put(8, s => BinaryPrimitives.WriteUInt64BigEndian(s, v));
    public Writer F64(double v) => Put(8, s => BinaryPrimitives.WriteDoubleBigEndian(s, v));

    /// <summary>QString as WSJT-X sends it: byte count, then UTF-8.</summary>
    public Writer Str(string v)
    {
        var b = Encoding.UTF8.GetBytes(v);
        U32((uint)b.Length);
        _ms.Write(b);
        return this;
    }

    /// <summary>QDateTime: Julian day, milliseconds of the day, time spec 1 (UTC).</summary>
    public Writer Time(DateTime utc) =>
        Put(8, s => BinaryPrimitives.WriteInt64BigEndian(s, (long)(utc.Date - DateTime.UnixEpoch).TotalDays + 2440588))
            .U32((uint)utc.TimeOfDay.TotalMilliseconds).U8(1);

    public byte[] Bytes() => _ms.ToArray();

    private Writer Put(int n, SpanAction a)
    {
        Span<byte> s = stackalloc byte[8];
        a(s[..n]);
        _ms.Write(s[..n]);
        return this;
    }

    private delegate void SpanAction(Span<byte> s);
}

sealed class Reader(byte[] b)
{
    private int _p;

    public byte U8() => b[_p++];
    public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan((_p += 4) - 4));
    public int I32() => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan((_p += 4) - 4));
    public double F64() => BinaryPrimitives.ReadDoubleBigEndian(b.AsSpan((_p += 8) - 8));
    public string Str() => Str(out _);

    public string Str(out string s)
    {
        var n = U32();
        s = n is 0 or uint.MaxValue ? "" : Encoding.UTF8.GetString(b, (_p += (int)n) - (int)n, (int)n);
        return s;
    }
}
