// Stand-in for a DX cluster node (DXSpider-like telnet service), the host DxClusterClient
// connects to. Listens on 127.0.0.1:<port> (default 7300): "login:" prompt, then
//   SH/DX [n]                 the last n spots (default 10), newest first, in the SH/DX listing form
//   DX <kHz> <call> [comment] posts a spot: sent to every logged-in client as a "DX de" line
//   BYE | QUIT                ends the session
// There are no canned spots: every spot comes from a client (e.g. `nc 127.0.0.1 7300`).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

Console.OutputEncoding = Encoding.Latin1; // the same bytes the clients sent
var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 7300;
var ic = CultureInfo.InvariantCulture;
var spots = new List<Spot>();
var users = new List<StreamWriter>();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"DX cluster stand-in on 127.0.0.1:{port}");
while (true)
{
    var tcp = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => SessionAsync(tcp));
}

async Task SessionAsync(TcpClient tcp)
{
    using var _ = tcp;
    var stream = tcp.GetStream();
    // Latin-1 passes every byte through unchanged, so UTF-8 comments reach the other clients intact.
    var reader = new StreamReader(stream, Encoding.Latin1);
    var w = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
    string call = "";
    try
    {
        while (call.Length == 0)
        {
            await w.WriteAsync("login: ");
            if (await reader.ReadLineAsync() is not { } login)
                return;
            call = login.Trim().ToUpperInvariant();
        }
        Send(w, $"Hello {call}, this is the DX cluster stand-in");
        lock (users) users.Add(w);
        Console.WriteLine($"{call} logged in");
        while (await reader.ReadLineAsync() is { } line)
        {
            var p = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0)
                continue;
            var cmd = p[0].ToUpperInvariant();
            if (cmd is "BYE" or "QUIT")
                break;
            if (cmd is "SH/DX" or "SHOW/DX")
            {
                var n = p.Length > 1 && int.TryParse(p[1], out var k) ? k : 10;
                List<string> list;
                lock (spots)
                    list = spots.AsEnumerable().Reverse().Take(n).Select(s =>
                        $"{s.Khz.ToString("0.0", ic),9}  {s.Call,-12} {s.Utc.ToString("d-MMM-yyyy HHmm", ic)}Z {s.Comment,-30} <{s.Spotter}>").ToList();
                foreach (var l in list)
                    Send(w, l);
            }
            else if (cmd == "DX" && p.Length >= 3 && double.TryParse(p[1], NumberStyles.Float, ic, out var khz) && khz > 0)
            {
                var s = new Spot(khz, p[2].ToUpperInvariant(), string.Join(' ', p.Skip(3)), DateTime.UtcNow, call);
                lock (spots)
                    spots.Add(s);
                var dx = $"DX de {call + ":",-10}{khz.ToString("0.0", ic),9}  {s.Call,-12} {s.Comment,-30} {s.Utc:HHmm}Z";
                Console.WriteLine(dx);
                StreamWriter[] all;
                lock (users)
                    all = users.ToArray();
                foreach (var u in all)
                    Send(u, dx);
            }
            else
            {
                Send(w, "Sorry, use: SH/DX [n] | DX <kHz> <call> [comment] | BYE");
            }
        }
    }
    catch (IOException) { }
    lock (users)
        users.Remove(w);
    Console.WriteLine($"{(call.Length > 0 ? call : "client")} left");
}

static void Send(StreamWriter w, string line)
{
    lock (w)
    {
        try { w.WriteLine(line); }
        catch (Exception) { }
    }
}

record Spot(double Khz, string Call, string Comment, DateTime Utc, string Spotter);
