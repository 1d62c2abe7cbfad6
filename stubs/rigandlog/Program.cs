// Stand-in for Rig and Log (the logger's TCP service for HamClock, client: DalvoBexTcpLink).
// Usage: RigAndLogStub <folder> [port] [--open]   (default port 52250, 127.0.0.1 only)
// The folder holds DalvoBex.ini, logBook.csv, Config_UDP_hub.ini and optionally SAT/*.
// Protocol 2, tab-separated lines:
//   HELLO: in KEY mode a client without a key gets WAIT APPROVAL; type `allow` or `deny` here
//   (60 s), allow sends PAIRED <new random key> and OK HELLO; a client with a key must prove it
//   with HMAC-SHA256(key, nonce + "HELLO" + clientId), else ERR AUTH. Keys live only while this
//   runs. --open announces mode OPEN: no proof asked.
//   CONFIG name:size:sha256|... after OK HELLO, on STATUS and when a file changes; GET -> FILE
//   (gzip); lines appended to logBook.csv go out as QSO_ADDED; SPOT gets SPOT_RESULT.
// Other stdin lines go to every client, the first space becoming a tab:
//   RIG CAT;1;14074000;20m;USB;100;0   (provider;rig;hz;band;mode;watts;tx[;rxHz])
//   DX SP9XYZ;JO90;269;0;Jan;Kraków    SHOW    BYE
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

var dir = Path.GetFullPath(args[0]);
var port = args.Length > 1 && int.TryParse(args[1], CultureInfo.InvariantCulture, out var p) ? p : 52250;
var open = args.Contains("--open");
string[] known = ["DalvoBex.ini", "logBook.csv", "Config_UDP_hub.ini", "SAT/transponders.csv", "SAT/satellites_user.csv", "SAT/amateur.tle"];
var keys = new Dictionary<string, byte[]>();
var clients = new List<Stream>();
var approvals = new Queue<TaskCompletionSource<bool>>();
var lastRig = "";

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Rig and Log stand-in on 127.0.0.1:{port} ({(open ? "OPEN" : "KEY")}), folder {dir}");
_ = Task.Run(ReadStdin);
_ = Task.Run(WatchFolderAsync);
while (true)
{
    var tcp = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => SessionAsync(tcp));
}

async Task SessionAsync(TcpClient tcp)
{
    using var _ = tcp;
    var s = tcp.GetStream();
    var r = new StreamReader(s, new UTF8Encoding(false));
    var nonce = RandomNumberGenerator.GetBytes(16);
    try
    {
        Send(s, $"HELLO\tDORRARO-DALVOBEX\t2\tstub\t{Convert.ToHexString(nonce)}\t{(open ? "OPEN" : "KEY")}");
        if ((await r.ReadLineAsync())?.Split('\t') is not ["HELLO", "DORRARO-HAMCLOCK", var proto, _, var id, var proof, .. var rest])
            return;
        var who = (rest.Length > 0 ? rest[0] : "?") + " " + id;
        if (proto != "2")
        {
            Send(s, "ERR\tVERSION\t2");
            return;
        }
        if (!open && proof != "-")
        {
            byte[]? key;
            lock (keys)
                keys.TryGetValue(id, out key);
            var expect = key is null ? null : HMACSHA256.HashData(key, nonce.Concat(Encoding.UTF8.GetBytes("HELLO" + id)).ToArray());
            if (expect is null || !CryptographicOperations.FixedTimeEquals(expect, Convert.FromHexString(proof)))
            {
                Console.WriteLine($"{who}: key not known here - ERR AUTH");
                Send(s, "ERR\tAUTH");
                return;
            }
        }
        else if (!open)
        {
            Send(s, "WAIT\tAPPROVAL");
            var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (approvals)
                approvals.Enqueue(answer);
            Console.WriteLine($"{who} asks to connect - type allow or deny");
            if (await Task.WhenAny(answer.Task, Task.Delay(60000)) != answer.Task)
            {
                answer.TrySetCanceled();
                Send(s, "ERR\tTIMEOUT");
                return;
            }
            if (!answer.Task.Result)
            {
                Send(s, "ERR\tDENIED");
                return;
            }
            var key = RandomNumberGenerator.GetBytes(32);
            lock (keys)
                keys[id] = key;
            Send(s, "PAIRED\t" + Convert.ToBase64String(key));
        }
        Send(s, "OK\tHELLO");
        Console.WriteLine($"{who} connected");
        lock (clients)
            clients.Add(s);
        Send(s, ConfigList());
        if (lastRig.Length > 0)
            Send(s, lastRig);
        while (await r.ReadLineAsync() is { } line)
        {
            var tab = line.IndexOf('\t');
            var (cmd, arg) = tab < 0 ? (line, "") : (line[..tab], line[(tab + 1)..]);
            switch (cmd)
            {
                case "PING":
                    Send(s, "PONG\t" + arg);
                    break;
                case "PONG":
                    break;
                case "GET":
                    SendFile(s, arg);
                    break;
                case "STATUS":
                    Send(s, ConfigList());
                    if (lastRig.Length > 0)
                        Send(s, lastRig);
                    break;
                case "SPOT":
                    // call, grid, Hz, mode: the logger takes the call (and tunes) when it has a call or a frequency.
                    var f = arg.Split('\t');
                    Console.WriteLine($"{who}: SPOT {string.Join(' ', f)}");
                    Send(s, "SPOT_RESULT\t" + (f[0].Trim().Length == 0 && (f.Length < 3 || f[2].Trim().Length == 0) ? "ERR\tEMPTY" : "OK"));
                    break;
                default:
                    Console.WriteLine($"{who}: {line.Replace('\t', ' ')}");
                    break;
            }
        }
    }
    catch (Exception ex) when (ex is IOException or FormatException) { }
    finally
    {
        lock (clients)
            clients.Remove(s);
    }
    Console.WriteLine("client left");
}

string ConfigList() => "CONFIG\t" + string.Join('|', known.Select(n => Path.Combine(dir, n)).Where(File.Exists)
    .Select(f => $"{Path.GetRelativePath(dir, f).Replace('\\', '/')}:{new FileInfo(f).Length}:{Convert.ToHexStringLower(SHA256.HashData(ReadShared(f, 0)))}"));

void SendFile(Stream s, string name)
{
    var path = Path.Combine(dir, name);
    if (!known.Contains(name) || !File.Exists(path))
    {
        Send(s, $"ERR\tGET\t{name}\tNOT_FOUND");
        return;
    }
    var data = ReadShared(path, 0);
    var packed = new MemoryStream();
    using (var gz = new GZipStream(packed, CompressionLevel.Optimal, true))
        gz.Write(data);
    // Header line and payload go out under one lock, so no other line can come between them.
    lock (s)
    {
        s.Write(Encoding.UTF8.GetBytes($"FILE\t{name}\t{packed.Length}\t{data.Length}\t{Convert.ToHexStringLower(SHA256.HashData(data))}\n"));
        s.Write(packed.ToArray());
    }
}

void ReadStdin()
{
    while (Console.ReadLine() is { } line)
    {
        var t = line.Trim();
        if (t is "allow" or "deny")
        {
            lock (approvals)
                while (approvals.TryDequeue(out var a) && !a.TrySetResult(t == "allow")) { }
            continue;
        }
        var sp = t.IndexOf(' ');
        var msg = sp < 0 ? t.ToUpperInvariant() : t[..sp].ToUpperInvariant() + "\t" + t[(sp + 1)..].Trim();
        if (msg.Length == 0)
            continue;
        if (msg.StartsWith("RIG\t", StringComparison.Ordinal))
            lastRig = msg;
        Broadcast(msg);
    }
}

// Polls the folder each second: lines appended to logBook.csv go out as QSO_ADDED, any other change as a new CONFIG list.
async Task WatchFolderAsync()
{
    var log = Path.Combine(dir, "logBook.csv");
    var stamps = Stamps();
    var offset = File.Exists(log) ? new FileInfo(log).Length : 0;
    while (true)
    {
        await Task.Delay(1000);
        var now = Stamps();
        var changed = known.Where(n => n != "logBook.csv").Any(n => now[n] != stamps[n]);
        stamps = now;
        var len = File.Exists(log) ? new FileInfo(log).Length : 0;
        if (len < offset)
        {
            offset = len;
            changed = true;
        }
        else if (len > offset)
        {
            var added = ReadShared(log, offset);
            var end = Array.LastIndexOf(added, (byte)'\n') + 1;
            foreach (var q in Encoding.UTF8.GetString(added, 0, end).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                Console.WriteLine("QSO_ADDED " + q.TrimEnd('\r'));
                Broadcast("QSO_ADDED\t" + q.TrimEnd('\r'));
            }
            offset += end;
        }
        if (changed)
            Broadcast(ConfigList());
    }
}

Dictionary<string, (long, DateTime)?> Stamps() => known.ToDictionary(n => n, n =>
    File.Exists(Path.Combine(dir, n)) ? (new FileInfo(Path.Combine(dir, n)).Length, File.GetLastWriteTimeUtc(Path.Combine(dir, n))) : ((long, DateTime)?)null);

void Broadcast(string line)
{
    Stream[] all;
    lock (clients)
        all = clients.ToArray();
    foreach (var c in all)
    {
        try { Send(c, line); }
        catch (IOException) { }
    }
}

static byte[] ReadShared(string path, long from)
{
    using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    f.Position = from;
    var ms = new MemoryStream();
    f.CopyTo(ms);
    return ms.ToArray();
}

static void Send(Stream s, string line)
{
    lock (s)
        s.Write(Encoding.UTF8.GetBytes(line + "\n"));
}
