// Stands in for every HTTP(S) data host HamClock reaches (NOAA SWPC, HamQSL, POTA, SOTA, WWFF,
// LLOTA, DX Summit, DXHeat, Open-Meteo, CelesTrak, SDO, KC2G, dr2w, contest and DXpedition RSS):
// an intercepting proxy on 127.0.0.1. "CONNECT host:443" gets a certificate for that host signed
// by the stub's own CA and the TLS stream is then served like plain HTTP; absolute-URI requests
// (GET http://host/path) are served as they come.
//
// Usage: WebStub [port=8085] [data folder=stubs/web/data] [CA folder=stubs/web/ca]
// The CA (ca.pem, ca.key) is made on the first start and kept in the CA folder. The program
// reaches the stub with HTTPS_PROXY=http://127.0.0.1:8085 HTTP_PROXY=http://127.0.0.1:8085
// SSL_CERT_FILE=stubs/web/ca/ca.pem.
//
// GET http(s)://host/path?query is answered from <data>/host/path@query, where each query
// character other than A-Z a-z 0-9 . _ = , - becomes '_', else from <data>/host/path; a path
// ending in '/' adds "index"; a file.br is served unpacked (the OVATION grid is large); nothing
// found gives 404. Open-Meteo's forecast is not a file: it is worked out from the query's latitude
// and longitude (see Forecast). In text files {{NOW}}, {{NOW-15m}}, {{NOW+2d|MMM d}} become the current UTC
// time (offset units s m h d M; after '|' a .NET date format or "unix" for Unix seconds; default
// yyyy-MM-ddTHH:mm:ssZ), so spots and feeds stay fresh.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8085;
string data = Path.GetFullPath(args.Length > 1 ? args[1] : "stubs/web/data");
string caDir = Path.GetFullPath(args.Length > 2 ? args[2] : "stubs/web/ca");
X509Certificate2 ca = LoadOrMakeCa(caDir);
Dictionary<string, X509Certificate2> leaves = [];
Regex nowRx = new(@"\{\{NOW(?:([+-]\d+)([smhdM]))?(?:\|([^}]*))?\}\}");

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"WebStub on 127.0.0.1:{port}, data {data}, CA {Path.Combine(caDir, "ca.pem")}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeAsync(client));
}

async Task ServeAsync(TcpClient client)
{
    using var _ = client;
    Stream s = client.GetStream();
    string? tlsHost = null;
    try
    {
        while (await ReadHeadAsync(s) is { } head)
        {
            string[] line = head[..head.IndexOf('\r')].Split(' ');
            if (line[0] == "CONNECT")
            {
                tlsHost = line[1].Split(':')[0];
                await s.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                var ssl = new SslStream(s);
                await ssl.AuthenticateAsServerAsync(LeafFor(tlsHost));
                s = ssl;
                continue;
            }
            // Absolute URI (plain HTTP through the proxy), else the path under the tunnel's host.
            string host = tlsHost ?? Regex.Match(head, @"^Host:\s*(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
            var uri = line[1].Contains("://") ? new Uri(line[1]) : new Uri((tlsHost is null ? "http://" : "https://") + host + line[1]);
            var (code, type, body) = line[0] == "GET" ? Lookup(uri) : (405, "text/plain", "GET only\n"u8.ToArray());
            string reason = code switch { 200 => "OK", 404 => "Not Found", _ => "Method Not Allowed" };
            await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {reason}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n\r\n"));
            await s.WriteAsync(body);
            await s.FlushAsync();
            Console.WriteLine($"{line[0]} {uri} -> {code}");
        }
    }
    catch (IOException) { }
    catch (Exception e) { Console.WriteLine($"{tlsHost}: {e.Message}"); }
}

(int, string, byte[]) Lookup(Uri u)
{
    if (u.Host == "api.open-meteo.com" && u.AbsolutePath == "/v1/forecast")
        return (200, "application/json", Encoding.UTF8.GetBytes(Forecast(u.Query)));
    string rel = Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/');
    if (rel.Length == 0 || rel.EndsWith('/')) rel += "index";
    string file = Path.Combine(data, u.Host, rel);
    string q = Regex.Replace(u.Query.TrimStart('?'), "[^A-Za-z0-9._=,-]", "_");
    foreach (string f in (q.Length > 0 ? new[] { file + "@" + q, file } : [file]).SelectMany(n => new[] { n, n + ".br" }))
    {
        if (!File.Exists(f)) continue;
        byte[] b = File.ReadAllBytes(f);
        if (f.EndsWith(".br"))
        {
            using var br = new BrotliStream(new MemoryStream(b), CompressionMode.Decompress);
            using var ms = new MemoryStream();
            br.CopyTo(ms);
            b = ms.ToArray();
        }
        string type = b.Length == 0 ? "text/plain" : b[0] switch
        {
            0x89 => "image/png",
            0xFF => "image/jpeg",
            (byte)'G' when b.Length > 1 && b[1] == 'I' => "image/gif",
            (byte)'{' or (byte)'[' => "application/json",
            (byte)'<' => "application/xml",
            _ => "text/plain",
        };
        if (!type.StartsWith("image/"))
            b = Encoding.UTF8.GetBytes(nowRx.Replace(Encoding.UTF8.GetString(b), Now));
        return (200, type, b);
    }
    return (404, "text/plain", Encoding.UTF8.GetBytes($"no {Path.GetRelativePath(data, file)} in the stub's data\n"));
}

// The current weather at the query's point: the time zone in 15° steps of longitude (Etc/GMT-9
// for 135°E), is_day from the sun's height there now, the temperature from the latitude, the
// season and the sun, and cloud, rain, wind and pressure from a wave over the position and the day.
static string Forecast(string query)
{
    var q = System.Web.HttpUtility.ParseQueryString(query);
    double lat = double.Parse(q["latitude"] ?? "0", CultureInfo.InvariantCulture);
    double lon = double.Parse(q["longitude"] ?? "0", CultureInfo.InvariantCulture);
    DateTime now = DateTime.UtcNow;
    int zone = (int)Math.Round(lon / 15), day = now.DayOfYear;
    double rad = Math.PI / 180;
    double decl = -23.44 * Math.Cos(2 * Math.PI * (day + 10) / 365);
    double hourAngle = 15 * (now.TimeOfDay.TotalHours - 12) + lon;
    double sunHeight = Math.Sin(lat * rad) * Math.Sin(decl * rad) + Math.Cos(lat * rad) * Math.Cos(decl * rad) * Math.Cos(hourAngle * rad);
    // +1 in the hemisphere's summer, -1 in its winter; wet runs from -1 (clear) to +1 (rain).
    double season = Math.Sign(lat) * Math.Cos(2 * Math.PI * (day - 196) / 365);
    double wet = (Math.Sin((lat * 3 + day * 40) * rad) + Math.Cos((lon * 2 + day * 25) * rad)) / 2;
    double temp = 28 - 0.45 * Math.Abs(lat) + 0.2 * Math.Abs(lat) * season + 3 * sunHeight;
    int code = wet switch
    {
        < -0.5 => 0, < -0.2 => 1, < 0.1 => 2, < 0.4 => 3,
        < 0.7 => temp < 0 ? 71 : 61,
        _ => temp < 0 ? 73 : temp > 20 ? 95 : 63,
    };
    string gmt = zone == 0 ? "" : zone.ToString("+0;-0", CultureInfo.InvariantCulture);
    string etc = zone == 0 ? "" : (-zone).ToString("+0;-0", CultureInfo.InvariantCulture);
    DateTime local = now.AddHours(zone);
    return System.Text.Json.JsonSerializer.Serialize(new
    {
        latitude = lat, longitude = lon, utc_offset_seconds = zone * 3600,
        timezone = "Etc/GMT" + etc, timezone_abbreviation = "GMT" + gmt,
        current = new
        {
            time = local.AddMinutes(-local.Minute % 15).ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture),
            interval = 900,
            temperature_2m = Math.Round(temp, 1),
            relative_humidity_2m = (int)(65 + 30 * wet),
            weather_code = code,
            wind_speed_10m = Math.Round(10 + 0.25 * Math.Abs(lat) + 8 * wet, 1),
            wind_direction_10m = (int)((Math.Abs(lat) < 30 ? 80 : 250) + 40 * wet + 360) % 360,
            pressure_msl = Math.Round(1013 - 15 * wet, 1),
            is_day = sunHeight > 0 ? 1 : 0,
        },
    });
}

static string Now(Match m)
{
    DateTime t = DateTime.UtcNow;
    if (m.Groups[1].Success)
    {
        int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        t = m.Groups[2].Value switch
        {
            "s" => t.AddSeconds(n), "m" => t.AddMinutes(n), "h" => t.AddHours(n), "d" => t.AddDays(n), _ => t.AddMonths(n),
        };
    }
    string f = m.Groups[3].Success ? m.Groups[3].Value : "yyyy-MM-dd'T'HH:mm:ss'Z'";
    return f == "unix"
        ? ((long)(t - DateTime.UnixEpoch).TotalSeconds).ToString(CultureInfo.InvariantCulture)
        : t.ToString(f, CultureInfo.InvariantCulture);
}

static async Task<string?> ReadHeadAsync(Stream s)
{
    var sb = new StringBuilder();
    var b = new byte[1];
    while (sb.Length < 4 || sb[^1] != '\n' || sb[^2] != '\r' || sb[^3] != '\n' || sb[^4] != '\r')
    {
        if (await s.ReadAsync(b) == 0) return null;
        sb.Append((char)b[0]);
    }
    return sb.ToString();
}

static X509Certificate2 LoadOrMakeCa(string dir)
{
    string pem = Path.Combine(dir, "ca.pem"), key = Path.Combine(dir, "ca.key");
    if (!File.Exists(pem) || !File.Exists(key))
    {
        Directory.CreateDirectory(dir);
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=HamClock WebStub CA", k, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        using var c = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllText(key, k.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(pem, c.ExportCertificatePem());
    }
    return X509Certificate2.CreateFromPemFile(pem, key);
}

X509Certificate2 LeafFor(string host)
{
    lock (leaves)
    {
        if (leaves.TryGetValue(host, out var c)) return c;
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + host, k, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(host);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var until = DateTimeOffset.UtcNow.AddYears(1);
        using var signed = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), until < ca.NotAfter ? until : ca.NotAfter, RandomNumberGenerator.GetBytes(16));
        using var withKey = signed.CopyWithPrivateKey(k);
        // Re-imported so that SslStream gets a key it can use on every platform.
        return leaves[host] = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }
}
